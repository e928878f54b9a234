/*
 * Uploads World Magnetic Model coefficients from a text file to the running MOSKITO firmware. The
 * first line's fields form a version string that decides whether the upload is needed and is later
 * sent with SIFO. After SYS;SERV, SYS;PROD, SYS;OPT and WMM;CLR, each following line that matches
 * the coefficient pattern becomes one WMM;SET command, and the sequence ends with SIFO and STOR,
 * each needing <OK. Run closes the channel held in sp afterwards.
 */
using System;
using System.IO;
using Nucleus_Library;
using VtxUtils;
using System.Text.RegularExpressions;
using CommLib;

namespace Moskito_Library
{
    /// <summary>
    /// Enables to flash the World Magnetic Model (WMM).
    /// </summary>
    public class WmmDownloader : DownloadStep
    {
        string _fileName;
        string _fileContent;

        MoskitoChannel sp;

        /// <summary>
        /// Initialisiert den Downloader, um das World Magnetic Model (WMM) auf den Mcu herunterzuladen.
        /// </summary>
        /// <param name="fileName">Vollständiger Pfad zur WMM-Koeffizientendatei.</param>
        /// <param name="fileContent">Inhalt der WMM-Koeffizientendatei als String</param>
        public WmmDownloader(string fileName, string fileContent)
        {
            _fileName = fileName;
            _fileContent = fileContent;
            // Nine matches the nine ProgressStep increments in RunUnsafe; the SET rows add no
            // steps, so progress does not move during the coefficient loop.
            ProgressStepCount = 9;
            ProgressWeight = 200;
        }

        public override void Run()
        {
            try
            {
                DoRunUnsafe();
            }
            finally
            {
                if (sp != null && sp.IsOpen)
                {
                    sp.Close();
                }
            }
        }
        protected override void RunUnsafe()
        {
            Log.AppendLine(Localization.Key.Download_Wmm);
            Log.AppendLine(Localization.Key.Download_Wmm_Underline);

            // ^ without the Multiline option anchors at the start of the whole text, so the file
            // must begin with whitespace, a decimal number, a WMM-number name and three
            // slash-separated numbers; otherwise ProgrammingFailed names the port.
            Regex firstLineRegex = new Regex(@"^[ \t]+(\d+\.\d+)[ \t]+(WMM\-\d+)[ \t]+(\d+)/(\d+)/(\d+)");
            if (!firstLineRegex.IsMatch(_fileContent))
            {
                MoskitoException ex = new MoskitoException(MoskitoException.ErrorCode.ProgrammingFailed);
                ex.Parameters.Add(MoskitoComm.PortName);
                throw ex;
            }
            Match m = firstLineRegex.Match(_fileContent);
            // Example: groups 1.5, WMM-7, 1, 2 and 3 give 1.5f,"WMM-7",1,2,3, the form compared
            // with DeviceInfo.WmmVersion and sent by SIFO.
            string wmmVersion = string.Format("{0}f,\"{1}\",{2},{3},{4}", m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value, m.Groups[5].Value);
            // Equal versions end the step before any connection is made, leaving ProgressStep
            // short of its count.
            if (DeviceInfo != null)
            {
                if (DeviceInfo.WmmVersion == wmmVersion)
                {
                    // Nichts zu tun, gewünschte Version bereits aufgespielt
                    return;
                }
            }
            Log.AppendLine(LanguageData.Instance.GetText("DownloadProgress"));

            bool isFirmwareRunning = MoskitoApplicationDownloader.ConnectFirmware(out sp);
            if (!isFirmwareRunning)
            {
                MoskitoException ex = new MoskitoException( MoskitoException.ErrorCode.UnableToConnect);
                ex.Parameters.Add(MoskitoComm.PortName);
                throw ex;
            }

            ProgressStep += 1;
            sp.ReadExisting();
            sp.DiscardInBuffer();
            sp.SendCommand(">SYS;SERV,0198E5D3h,F021E30Eh,502DE90Fh\r");
            ProgressStep += 1;
            VtxUtils.Interface.Sleep(500);
            if (!sp.ReadExisting().Contains("<OK"))
            {
                MoskitoException ex = new MoskitoException( MoskitoException.ErrorCode.UnableToConnect);
                ex.Parameters.Add(MoskitoComm.PortName);
                throw ex;
            }

            sp.DiscardInBuffer();
            sp.SendCommand(">SYS;PROD,0000F039h,FC032060h,7238E03Ah\r");
            ProgressStep += 1;
            VtxUtils.Interface.Sleep(500);
            if (!sp.ReadExisting().Contains("<OK"))
            {
                MoskitoException ex = new MoskitoException( MoskitoException.ErrorCode.UnableToConnect);
                ex.Parameters.Add(MoskitoComm.PortName);
                throw ex;
            }

            sp.DiscardInBuffer();
            sp.SendCommand(">SYS;OPT,74AEFFB7h,CE1E21C0h,43441F9Eh\r");
            ProgressStep += 1;
            VtxUtils.Interface.Sleep(500);
            if (!sp.ReadExisting().Contains("<OK"))
            {
                MoskitoException ex = new MoskitoException( MoskitoException.ErrorCode.UnableToConnect);
                ex.Parameters.Add(MoskitoComm.PortName);
                throw ex;
            }

            // WMM;CLR is sent before any SET row and, unlike the SYS commands, without clearing
            // the input buffer first.
            sp.SendCommand(">WMM;CLR\r");
            ProgressStep += 1;
            VtxUtils.Interface.Sleep(500);
            if (!sp.ReadExisting().Contains("<OK"))
            {
                MoskitoException ex = new MoskitoException( MoskitoException.ErrorCode.UnableToConnect);
                ex.Parameters.Add(MoskitoComm.PortName);
                throw ex;
            }

            ProgressStep += 1;
            using (StringReader sr = new StringReader(_fileContent))
            {
                // The header line was already parsed from _fileContent, so it is skipped here.
                sr.ReadLine();
                Regex lineReg = new Regex(@"(\d+)[ \t]+(\d+)[ \t]+([+-]*\d+\.\d+)[ \t]+([+-]*\d+\.\d+)[ \t]+([+-]*\d+\.\d+)[ \t]+([+-]*\d+\.\d+)");

                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // The pattern is unanchored and may match inside a longer line; the first line
                    // it does not match ends the upload, and later lines are never sent.
                    if (!lineReg.IsMatch(line))
                    {
                        break;
                    }
                    Match row = lineReg.Match(line);
                    // Example: a row 2 1 -1.5 0.25 3.0 -0.1 becomes
                    // >WMM;SET,2,1,-1.5f,0.25f,3.0f,-0.1f followed by CR.
                    string cmd = string.Format(">WMM;SET,{0},{1},{2}f,{3}f,{4}f,{5}f\r", row.Groups[1].Value, row.Groups[2].Value, row.Groups[3].Value, row.Groups[4].Value, row.Groups[5].Value, row.Groups[6].Value);

                    sp.Write(cmd);
                    // Each row must see <OK within its own 500 ms, else ProgrammingFailed is
                    // thrown; an abort returns without an error.
                    VtxUtils.AlarmClock timeout = VtxUtils.AlarmClock.WillRingIn(500).Milliseconds.And.RingsWhenDownloadAborted;
                    string response = "";
                    while (!timeout.Rang() && !response.Contains("<OK"))
                    {
                        response += sp.ReadExisting();
                    }

                    if (VtxUtils.Interface.DownloadAborted)
                    {
                        return;
                    }

                    if (!response.Contains("<OK"))
                    {
                        MoskitoException ex = new MoskitoException( MoskitoException.ErrorCode.ProgrammingFailed);
                        ex.Parameters.Add(MoskitoComm.PortName);
                        throw ex;
                    }
                }
            }

            ProgressStep += 1;
            // SIFO carries the same version string that was compared with DeviceInfo.WmmVersion at
            // the start.
            string cmdSiFo = string.Format(">WMM;SIFO,{0}\r", wmmVersion);
            sp.Write(cmdSiFo);
            VtxUtils.AlarmClock sifoTimeout = VtxUtils.AlarmClock.WillRingIn(500).Milliseconds.And.RingsWhenDownloadAborted;
            string sifoResponse = "";
            while (!sifoTimeout.Rang() && !sifoResponse.Contains("<OK"))
            {
                sifoResponse += sp.ReadExisting();
            }

            if (VtxUtils.Interface.DownloadAborted)
            {
                return;
            }

            if (!sifoResponse.Contains("<OK"))
            {
                MoskitoException ex = new MoskitoException( MoskitoException.ErrorCode.ProgrammingFailed);
                ex.Parameters.Add(MoskitoComm.PortName);
                throw ex;
            }

            ProgressStep += 1;
            // STOR is sent only after SIFO succeeded; its reply is checked once after a fixed 500
            // ms, and a missing <OK throws UnableToConnect rather than ProgrammingFailed.
            sp.SendCommand(">WMM;STOR\r");
            VtxUtils.Interface.Sleep(500);
            if (!sp.ReadExisting().Contains("<OK"))
            {
                MoskitoException ex = new MoskitoException( MoskitoException.ErrorCode.UnableToConnect);
                ex.Parameters.Add(MoskitoComm.PortName);
                throw ex;
            }
            ProgressStep += 1;

            Log.Append(LanguageData.Instance.GetText("DownloadDone"));
            Log.Append(LanguageData.Instance.GetText("Done") + "\r\n");
            Log.AppendLine("");
        }
    }
}
