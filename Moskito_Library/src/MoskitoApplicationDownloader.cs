/*
 * Flashes the MOSKITO application image over a MoskitoChannel as one DownloadStep. RunUnsafe skips
 * the work when the device already reports the file's version. Otherwise it reaches the bootloader
 * by one of three routes: a direct probe, a switch command sent to running firmware, or a manual
 * battery reinsert (a USB recheck in USB mode). Once the bootloader answers, it logs in, may check
 * the bootloader version, sends ease applic and load, streams the S-record lines without S6
 * records and waits for each acknowledge, then sends mapp set and exec applic. The channel lives
 * in sp, which the static ConnectFirmware and ConnectBootloader helpers replace through out
 * parameters; the other downloaders also use ConnectFirmware.
 */
using System;
using System.IO;
using Nucleus_Library;
using VtxUtils;
using System.Windows.Forms;
using CommLib;

namespace Moskito_Library
{
    /// <summary>
    /// Enables to flash the MOSKITO application.
    /// </summary>
    public class MoskitoApplicationDownloader : DownloadStep
    {
        /// <summary>
        /// Channel for the current run; RunUnsafe and the Connect helpers reassign it several
        /// times, and Run closes whichever instance it holds last.
        /// </summary>
        MoskitoChannel sp = null;

        string            _fileName = null;
        string            _fileContents = null;
        /// <summary>
        /// Image text with S6 lines removed, computed once in the constructor; both the progress
        /// count and the upload loop read this copy, never _fileContents.
        /// </summary>
        string            _fileContentsNoS6 = null;
        string _deviceId = null;
        string _minBlVersion = null;
        string _bootloaderName = null;
        string _fileVersion = null;
        bool _usbMode = false;

        /// <summary>
        /// Initialisiert den Downloader, um die Moskitoanwendung (Mcu-Firmware) auf den Mcu herunterzuladen.
        /// </summary>
        /// <param name="fileName">Vollständiger Pfad zur Moskitoanwendungsdatei.</param>
        /// <param name="fileContents">Inhalt der Datei als String.</param>
        /// <param name="minBlVersion">Minimale Bootloaderversion</param>
        /// <param name="bootloaderName">Name des Bootloaders</param>
        public MoskitoApplicationDownloader(string fileName, string fileContents, string fileVersion, string deviceId, string minBlVersion, string bootloaderName, bool usbMode)
        {
            _fileName = fileName;
            _fileContents = fileContents;
            _fileContentsNoS6 = SRecordFileHandler.WithoutS6Lines(_fileContents);
            _deviceId = deviceId;
            _minBlVersion = minBlVersion;
            _bootloaderName = bootloaderName;
            _usbMode = usbMode;
            _fileVersion = fileVersion;

            // Every line counts, blank ones included, because the upload loop bumps ProgressStep
            // before it skips blanks; e.g. three lines with one empty give ProgressStepCount 3,
            // three steps and two records written.
            ProgressStepCount = 0;
            using (StringReader sr = new StringReader(_fileContentsNoS6))
            {
                while (sr.ReadLine() != null)
                    ProgressStepCount += 1;
            }

            ProgressWeight = 1.0F;
        }

        /// <summary>
        /// Initialisiert den Downloader, um die Moskitoanwendung (Mcu-Firmware) auf den Mcu herunterzuladen. Nuetzt den COM-Sucher aus.
        /// </summary>
        /// <param name="fileName">Vollständiger Pfad zur Moskitoanwendungsdatei.</param>
        /// <param name="fileContents">Inhalt der Datei als String.</param>
        public MoskitoApplicationDownloader(string fileName, string fileContents, string fileVersion, bool usbMode)
            : this(fileName, fileContents, fileVersion, "",  "", "", usbMode)
        {
        }

        public override void Run()
        {
            try
            {
                DoRunUnsafe();
            }
            finally
            {
                // Earlier paths may already have closed the channel in sp, hence the IsOpen check
                // before closing it once DoRunUnsafe returns or throws.
                if (sp != null && sp.IsOpen)
                {
                    sp.Close();
                }
            }
        }
        protected override void RunUnsafe()
        {
            string response = "";
            Log.AppendLine(Localization.Key.Download_MoskitoApplication);
            Log.AppendLine(Localization.Key.Download_MoskitoApplication_Underline);

            // The step can be skipped only when both the device info and a target version are
            // known; a null _fileVersion always flashes.
            if (DeviceInfo != null && _fileVersion != null)
            {
                if (DeviceInfo.MoskitoAppVersion == _fileVersion)
                {
                    // Nichts zu tun, gewünschte Version bereits aufgespielt
                    Skip(_fileVersion);
                    return;
                }
            }


            Log.AppendLine(Localization.Key.StartingBootloader);

            // find a valid bootloader
            bool found = false;

            // First route: probe the bootloader directly, sending a newline plus U every 100 ms
            // until any byte arrives or 500 ms pass, about five attempts.
            sp = MoskitoComm.CreateChannel(MoskitoComm.Config.MoskitoBootloader);
            sp.Open();
            VtxUtils.AlarmClock timeout = VtxUtils.AlarmClock.WillRingIn(500).Milliseconds.And.RingsWhenDownloadAborted;
            while (sp.BytesToRead <= 0 && !timeout.Rang())
            {
                sp.Write("\nU");
                VtxUtils.Interface.Sleep(100);
            }

                if (VtxUtils.Interface.DownloadAborted)
                {
                    return;
                }

                // A reply containing U counts as a bootloader echo; X is then sent and found is
                // set, so the firmware route below is skipped. Otherwise this channel is closed
                // before another one is created.
                response = sp.ReadExisting();
                if (response.Length > 0 &&
                    response.Contains("U"))
                {
                    // send break sequence to bootloader
                    sp.Write("X");
                    VtxUtils.Interface.Sleep(200);
                    found = true;
                }
                else
                {
                    // nope
                    sp.Close();
                }
            

            // if not found, ensure to run the firmware
            if (!found)
            {
                // Second route: if firmware answers, SYS;SERV and then SYS;BTL must each return
                // <OK after fixed waits of 1000 ms and 500 ms; either failure throws
                // UnableToConnect with the port name.
                bool isFirmwareRunning = MoskitoApplicationDownloader.ConnectFirmware(out sp);
                if (isFirmwareRunning)
                {
                    if (VtxUtils.Interface.DownloadAborted)
                    {
                        return;
                    }

                    // send service password and bootloader command
                    sp.SendCommand(">SYS;SERV,0198E5D3h,F021E30Eh,502DE90Fh\r");
                    VtxUtils.Interface.Sleep(1000);
                    response = sp.ReadExisting();
                    if (!response.Contains("<OK"))
                    {
                        MoskitoException ex = new MoskitoException(MoskitoException.ErrorCode.UnableToConnect);
                        ex.Parameters.Add(MoskitoComm.PortName);
                        throw ex;
                    }

                    // run bootloader
                    sp.DiscardInBuffer();
                    sp.SendCommand(">SYS;BTL\r");
                    VtxUtils.Interface.Sleep(500);
                    response = sp.ReadExisting();
                    if (!response.Contains("<OK"))
                    {
                        MoskitoException ex = new MoskitoException(MoskitoException.ErrorCode.UnableToConnect);
                        ex.Parameters.Add(MoskitoComm.PortName);
                        throw ex;
                    }
                    sp.DiscardInBuffer();

                    // wait until other side has been closed
                    timeout = VtxUtils.AlarmClock.WillRingIn(6).Seconds.And.RingsWhenDownloadAborted;
                    while (!timeout.Rang())
                    {
                        string readed = sp.ReadExisting();
                        if( readed.Length == 0 )
                            break;
                    }                    
                    // The firmware route never sets found itself; success is decided only by the
                    // bootloader checks that follow.
                    sp.Close();
                    if (VtxUtils.Interface.DownloadAborted)
                    {
                        return;
                    }
                }

                // ConnectBootloader runs whether or not firmware answered; when it succeeds, sp
                // becomes its open bootloader channel.
                if (VtxUtils.Interface.DownloadAborted)
                {
                    return;
                }

                // test bootloader access
                if (ConnectBootloader(out sp))
                {
                    if (VtxUtils.Interface.DownloadAborted)
                    {
                        return;
                    }

                    found = true;
                }
                else
                {
                    // In Usb-Mode there is no need to inser battery
                    if (_usbMode)
                    {
                        // In USB mode a missing device throws UnableToDetectDevice_Usb; otherwise
                        // ConnectBootloader gets exactly one more try and its result decides
                        // found.
                        if( !MoskitoComm.CheckUsbDevice( ))
                        {
                            throw new MoskitoException(MoskitoException.ErrorCode.UnableToDetectDevice_Usb);
                        }

                        found = ConnectBootloader(out sp);
                    }
                    else
                    {
                        // ask user to remove battery
                        // Msg: Please remove module from device and reinsert it.

                        // Else, ask the user to manually insert
                        if (VtxUtils.Interface.DownloadAborted)
                        {
                            return;
                        }

                        // The message box blocks until the user confirms; only then does the long
                        // probe below start.
                        MessageBox.Show(Localization.Instance.GetText(Localization.Key.Battery_PleaseRemove), Localization.Instance.GetText(Localization.Key.Battery_PleaseRemove_Caption), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                        Log.AppendLine(Localization.Key.Battery_PleaseInsert);

                        // wait up to 60 sec for battery insertion
                        sp = MoskitoComm.CreateChannel(MoskitoComm.Config.MoskitoBootloader);
                        sp.Open();
                        // Third route: repeat the newline-U probe on a fresh bootloader channel
                        // until a reply with U arrives, which sends X as in the first route, or
                        // until 60 s pass or the download is aborted.
                        timeout = VtxUtils.AlarmClock.WillRingIn(60).Seconds.And.RingsWhenDownloadAborted;
                        while (!timeout.Rang())
                        {
                            sp.Write("\nU");
                            if (sp.BytesToRead > 0 && sp.ReadExisting().Contains("U"))
                            {
                                // send break sequence to bootloader
                                sp.Write("X");
                                VtxUtils.Interface.Sleep(200);
                                found = true;
                                break;
                            }
                        }

                        if (VtxUtils.Interface.DownloadAborted)
                        {
                            return;
                        }
                    }
                }
            }
            // All three routes end here; with found still false, UnableToConnect names the port.
            if (!found)
            {
                MoskitoException ex = new MoskitoException(MoskitoException.ErrorCode.UnableToConnect);
                ex.Parameters.Add(MoskitoComm.PortName);
                throw ex;
            }


            // Ein neues Firmware-Image erstmal flashen
            Log.AppendLine(LanguageData.Instance.GetText("DownloadProgress"));

            if (VtxUtils.Interface.DownloadAborted)
            {
                return;
            }

            // Firmware aufspielen
            VtxUtils.Interface.Sleep(400);
            if (VtxUtils.Interface.DownloadAborted)
            {
                return;
            }
            // Stale input is read and dropped so ReadLine sees only replies to the helo, pass and
            // sysv commands; the first two must answer with +OK or CommunicationError is thrown.
            sp.ReadExisting();
            sp.Write("helo guest\n");
            response = ReadLine();
            if (VtxUtils.Interface.DownloadAborted)
            {
                return;
            }
            if (!response.Contains("+OK"))
            {
                throw new MoskitoException( MoskitoException.ErrorCode.CommunicationError);
            }

            // set password
            sp.Write("pass 313\n");
            response = ReadLine();
            if (VtxUtils.Interface.DownloadAborted)
            {
                return;
            }
            if (!response.Contains("+OK"))
            {
                throw new MoskitoException( MoskitoException.ErrorCode.CommunicationError);
            }

            sp.Write("sysv\n");
            response = ReadLine();
            if (VtxUtils.Interface.DownloadAborted)
            {
                return;
            }
            // sysv must answer with +OK ARM7; any other reply throws CommunicationError before the
            // version check.
            if (!response.Contains("+OK ARM7"))
            {
                // If bootloader is not sending proper answer
                throw new MoskitoException( MoskitoException.ErrorCode.CommunicationError);
            }
            else
            {
                // Check Moskito Bootloader version
                if (_minBlVersion != "" && _bootloaderName != "")
                {
                    // The version check runs only when _minBlVersion and _bootloaderName are both
                    // non-empty, which the four-argument constructor never supplies. The version
                    // is the trimmed text after the first occurrence of the name, e.g. name BL in
                    // "+OK ARM7 BL 2.1" gives "2.1", and a false result from
                    // DeviceChecker.MoskitoVersionCompare throws BadMoskitoBootloaderVersion with
                    // both versions.
                    if (response.IndexOf(_bootloaderName) >= 0)
                    {
                        int index = response.IndexOf(_bootloaderName) + _bootloaderName.Length;
                        string blVersion = response.Substring(index).Trim();
                        if (!DeviceChecker.MoskitoVersionCompare(blVersion, _minBlVersion))
                        {
                            MoskitoException ex = new MoskitoException(MoskitoException.ErrorCode.BadMoskitoBootloaderVersion);
                            ex.Parameters.Add(blVersion);
                            ex.Parameters.Add(_minBlVersion);
                            throw ex;
                        }
                    }
                    else
                    {
                        // Bootloader answer is incorrect
                        MoskitoException ex = new MoskitoException(MoskitoException.ErrorCode.UnableToConnect);
                        ex.Parameters.Add(sp.PortName);
                        throw ex;
                    }
                }
            }

            // These two commands only need a + anywhere in their reply line, a looser test than
            // the +OK checks above.
            sp.Write("ease applic\n");
            response = ReadLine();
            if (VtxUtils.Interface.DownloadAborted)
            {
                return;
            }
            if (!response.Contains("+"))
            {
                throw new MoskitoException( MoskitoException.ErrorCode.CommunicationError);
            }

            sp.Write("load\n");
            response = ReadLine();
            if (VtxUtils.Interface.DownloadAborted)
            {
                return;
            }
            if (!response.Contains("+"))
            {
                throw new MoskitoException( MoskitoException.ErrorCode.CommunicationError);
            }

            VtxUtils.Interface.Sleep(150);
            Log.Append(LanguageData.Instance.GetText("DownloadDone"));
            string l;
            // Upload loop: each S-record is trimmed, sent with a newline and must be acknowledged
            // with a + before the next one; a failure throws CommunicationError and ends the whole
            // download.
            using (StringReader sr = new StringReader(_fileContentsNoS6))
            {
                while ((l = sr.ReadLine()) != null)
                {
                    // Input is discarded per record so a + left from the previous reply cannot
                    // acknowledge this one.
                    sp.DiscardInBuffer();
                    ProgressStep += 1;

                    l = l.Trim();
                    if (l == "")
                        continue;

                    sp.Write(l + "\n");
                    // One 15 s alarm covers both the wait for the first byte and the collection of
                    // the acknowledge below.
                    timeout = VtxUtils.AlarmClock.WillRingIn(15).Second.And.RingsWhenDownloadAborted;
                    // erste antwort ist die Hexzeile selber, also den Rest einlesen!
                    while (sp.BytesToRead <= 0 && !timeout.Rang());
                    if (VtxUtils.Interface.DownloadAborted)
                    {
                        return;
                    };


                    // The echoed line can come before the acknowledge, so reading goes on until a
                    // "+" is in or the timeout rings.
                    response = sp.ReadExisting();
                    while (!response.Contains("+") && !timeout.Rang())
                    {
                        response += sp.ReadExisting();
                    }
                    if (VtxUtils.Interface.DownloadAborted)
                    {
                        return;
                    }
                    // A timeout without + means the record was not acknowledged; nothing already
                    // written is undone.
                    if (!response.Contains("+"))
                    {
                        throw new MoskitoException( MoskitoException.ErrorCode.CommunicationError);
                    }

                    if (VtxUtils.Interface.DownloadAborted)
                    {
                        return;
                    }
                }
            }

            Log.AppendLine(LanguageData.Instance.GetText("Done"));

            Log.Append(Localization.Key.EnablingFirmware);

            // enble the image
            bool validated = false;
            // wait up to 20 seconds for acknowledge
            timeout = VtxUtils.AlarmClock.WillRingIn(20).Seconds.And.RingsWhenDownloadAborted;
            // response is not reset after the loop, so it still holds the last record's reply and
            // a +OK already in it ends this wait at once; otherwise the port is polled every 200
            // ms for up to 20 s.
            while (!timeout.Rang())
            {
                response += sp.ReadExisting();
                if (response.Contains("+OK"))
                {
                    validated = true;
                    break;
                }
                VtxUtils.Interface.Sleep(200);
            }
            if (VtxUtils.Interface.DownloadAborted)
            {
                return;
            }
            if (!validated)
            {
                throw new MoskitoException( MoskitoException.ErrorCode.CommunicationError);
            }
            // clear input buffer
            sp.DiscardInBuffer();

            // set application valid in flash
            sp.Write("mapp set\n");

            bool result = false;
            // Reset here, unlike above, so only text received after mapp set can satisfy the 15 s
            // wait for +OK.
            response = "";
            // read up to 15 seconds for acknowledge msg
            timeout = VtxUtils.AlarmClock.WillRingIn(15).Seconds.And.RingsWhenDownloadAborted;
            while (!timeout.Rang())
            {
                response += sp.ReadExisting();
                if (response.Contains("+OK"))
                {
                    result = true;
                    break;
                }
                VtxUtils.Interface.Sleep(200);
            }
            if (VtxUtils.Interface.DownloadAborted)
            {
                return;
            }
            if (!result)
            {
                throw new MoskitoException( MoskitoException.ErrorCode.CommunicationError);
            }

            // Written only in USB mode and before exec applic; the replies to these commands are
            // never read.
            if (_usbMode)
            {
                // Dirty hack to keep usb-comm thread executing for sufficient time to receive the next command
                sp.Write("sysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\nsysv\n");
            }

            // run application
            sp.Write("exec applic\n");
            // No reply to exec applic is read; the channel is closed at once and the step pauses 2
            // s before logging success.
            sp.Close();

            VtxUtils.Interface.Sleep(2000);

            Log.AppendLine(Localization.Key.Ok);

            Log.AppendLine("");
        }

        /// <summary>
        /// ReadLine-Funktion mit Timeout (15 sec.) für den speziellen Bootloader-Download, der kein CR verwendet.
        /// </summary>
        /// <returns>Entweder einen eingelesene Zeile, oder "", falls keine \n (Zeilenumbruch) erhalten werden konnte.</returns>
        private string ReadLine()
        {
            // Collects bytes one at a time until a newline, dropping carriage returns and not
            // returning the newline; e.g. the bytes of +OK, CR, LF give "+OK".
            string rl = "";

            // This single 15 s alarm spans the whole line, not each byte.
            VtxUtils.AlarmClock timeout = VtxUtils.AlarmClock.WillRingIn(15).Second.And.RingsWhenDownloadAborted;
            while (!timeout.Rang())
            {
                if (sp.BytesToRead > 0)
                {
                    char c = (char)sp.ReadByte();
                    if (c == '\r')
                        continue;
                    if (c == '\n')
                        return rl;
                    rl += c;
                }
            }

            // On timeout an abort yields "" so callers can check DownloadAborted; any other
            // timeout throws CommunicationError, so a silent device never produces an empty line.
            if (VtxUtils.Interface.DownloadAborted)
            {
                return "";
            }
            throw new MoskitoException(MoskitoException.ErrorCode.CommunicationError);

        }

        /// <summary>
        /// Opens the firmware channel and asks DeviceInformation.IsFirmwareResponding; any
        /// exception counts as no answer. On true the channel stays open and the caller must close
        /// it; on false comm still refers to the created channel, closed below if open. The
        /// CheckUsbDevice result is not used.
        /// </summary>
        public static bool ConnectFirmware(out MoskitoChannel comm)
        {
            // Ensure Usb-Device is connected and detected
            MoskitoComm.CheckUsbDevice();

            // check firmware version
            comm = MoskitoComm.CreateChannel(MoskitoComm.Config.MoskitoFirmware);
            try
            {
                comm.Open();
                bool isFirmwareRunning = DeviceInformation.IsFirmwareResponding(comm);
                if (isFirmwareRunning)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // don't care
            }
            if (comm != null && comm.IsOpen)
            {
                comm.Close();
            }

            return false;
        }

        /// <summary>
        /// Detects a running bootloader by sending helo guest twice and looking for +OK in
        /// everything received about 700 ms after the first send. On true the open channel is
        /// handed to the caller; exceptions are swallowed and count as false.
        /// </summary>
        public static bool ConnectBootloader(out MoskitoChannel sp)
        {
            // tell the bootloader that "the bootloader is running" already
            // if you get no response to this, there is no bootloader running
            sp = MoskitoComm.CreateChannel(MoskitoComm.Config.MoskitoBootloader);
            try
            {
                sp.Open();
                // Both buffers are cleared first so only replies to these helo commands are
                // examined.
                sp.DiscardInBuffer();
                sp.DiscardOutBuffer();
                VtxUtils.Interface.Sleep(100);
                sp.Write("helo guest\n");
                VtxUtils.Interface.Sleep(200);
                sp.Write("helo guest\n");
                VtxUtils.Interface.Sleep(500);
                if (VtxUtils.Interface.DownloadAborted)
                {
                    return false;
                }

                string response = sp.ReadExisting();
                if (response.Contains("+OK"))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // don't care
            }
            // Failure path: the channel is closed if it is still open, and sp still refers to it.
            if (sp != null && sp.IsOpen)
            {
                sp.Close();
            }
            return false;
        }
    }

}
