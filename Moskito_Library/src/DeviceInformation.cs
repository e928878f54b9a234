/*
 * Reads the device's version report over the firmware channel and checks its format. RunUnsafe, a
 * progress step of a download, connects through MoskitoApplicationDownloader.ConnectFirmware and
 * sends >SYS;VERS. It waits for the reply and validates every line with CheckLines and
 * CalcCheckSum. It then strips the protocol markup and writes the result to the log, sends
 * >WMM;INFO, and logs either the parsed answer or a localized failure text. GetVersionInfo runs
 * the same exchange but returns the SW, LRFSW, LRFDSP and DMCSW values in a DeviceVersionInfo, or
 * null on any problem. Methods that open the channel close it in a finally block, while
 * IsFirmwareResponding uses a channel the caller owns.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text.RegularExpressions;
using VtxUtils;

namespace Moskito_Library
{
    /// <summary>
    /// RunUnsafe counts its three progress steps up after connecting, after sending the version
    /// request and at the very end, so a run that is aborted early leaves progress short of the
    /// count.
    /// </summary>
    public class DeviceInformation : DownloadStep
    {
        private bool _usbModeAndFirst;

        /// <summary>
        /// The parameterless constructor passes false.
        /// </summary>
        public DeviceInformation()
            : this(false) { }

        public DeviceInformation(bool usbModeAndFirst)
        {
            ProgressStepCount = 3;
            ProgressWeight = 5;

            _usbModeAndFirst = usbModeAndFirst;
        }

        #region DeviceInformation.RunUnsafe() - - - - - - - - - - - - - - - - - - - - - - - - - - - -

        /// <summary>
        /// Throws MoskitoException UnableToConnect when no connection or no 10-byte reply arrives.
        /// Throws DeviceInfoBadFormat when the reply lacks the OK line or fails CheckLines. A user
        /// abort at any check returns quietly and skips the last progress step.
        /// </summary>
        protected override void RunUnsafe()
        {
            Log.AppendLine(Localization.Key.Download_DeviceInformation);
            Log.AppendLine(Localization.Key.Download_DeviceInformation_Underline);

            MoskitoChannel comm = null;

            try
            {
                // A connect that fails because the user aborted is not an error, so the abort flag
                // is checked before the exception is built.
                if (!MoskitoApplicationDownloader.ConnectFirmware(out comm))
                {
                    if (Interface.DownloadAborted)
                    {
                        return;
                    }
                    MoskitoException exception = new MoskitoException(MoskitoException.ErrorCode.UnableToConnect);
                    // The error carries the port name as its parameter.
                    exception.Parameters.Add(MoskitoComm.PortName);
                    throw exception;
                }

                if (Interface.DownloadAborted)
                {
                    return;
                }

                ProgressStep++;

                // get version
                comm.SendCommand(">SYS;VERS\r");

                if (Interface.DownloadAborted)
                {
                    return;
                }

                ProgressStep++;
                // Waits up to 6 seconds, or less if the download is aborted, until at least 10
                // bytes are buffered. The loop polls BytesToRead without sleeping.
                AlarmClock aclock = AlarmClock.WillRingIn(6).Seconds.And.RingsWhenDownloadAborted;
                while (!aclock.Rang() && comm.BytesToRead < 10)
                {
                    // Nothing to check
                }

                if (Interface.DownloadAborted)
                {
                    return;
                }

                // Ten bytes only show that the reply has started, so the 500 ms sleep lets the
                // remaining lines arrive before ReadExisting takes everything buffered. Fewer than
                // 10 bytes after the wait, when there was no abort, counts as a failed connection.
                if (comm.BytesToRead >= 10)
                {
                    Interface.Sleep(500);
                    string buf = comm.ReadExisting();
                    // The OK line must be present, and it has to be removed before CheckLines
                    // runs: CheckLines rejects any line without four comma fields, so a leftover
                    // OK line would fail the whole reply.
                    if (buf.Contains("<OK*9A\r"))
                    {
                        // Remove "<OK*9A" string
                        buf = buf.Replace("<OK*9A\r", "");

                        // Validation runs on the raw text because it needs the leading '<' and the
                        // '*' checksums that the replacements below remove.
                        if (!CheckLines(buf))
                        {
                            throw new MoskitoException(MoskitoException.ErrorCode.DeviceInfoBadFormat);
                        }
                        // Replace '\r' by "\r\n"
                        buf = buf.Replace("\r", "\r\n");

                        // Remove first '<'
                        buf = buf.Replace("<", "");

                        // Remove check sum at the end of every line.
                        buf = Regex.Replace(buf, @"\*[A-F0-9][A-F0-9]", "");

                        // Remove SYS;VERS, part of the string
                        buf = buf.Replace("SYS;VERS,", "");

                        // After the replacements a line such as <SYS;VERS,3,"HW","B" with its
                        // checksum becomes 3,"HW","B" followed by CR LF.
                        Log.Append(buf);

                        comm.SendCommand(">WMM;INFO\r");
                        // Starts as the localized failure text and is replaced only when the reply
                        // passes the pattern below, so a silent, short or malformed reply still
                        // produces a log line.
                        string wmmVersion = Localization.Instance.GetText(Localization.Key.Download_Wmm_VersionFailed);

                        // The WMM reply gets only 1 second to reach 20 bytes, and then 300 ms more
                        // for the rest to arrive.
                        aclock = AlarmClock.WillRingIn(1).Seconds.And.RingsWhenDownloadAborted;
                        while (!aclock.Rang() && comm.BytesToRead < 20)
                        {
                            // Wait
                        }

                        if (comm.BytesToRead >= 20)
                        {
                            Interface.Sleep(300);
                            buf = comm.ReadExisting();
                            if (buf.Contains("<OK*9A"))
                            {
                                buf = buf.Replace("<WMM;INFO,", "");
                                // Cutting at the first '*' drops the checksum and everything after
                                // it, including the OK line, so the anchored pattern can match. A
                                // '*' at index 10 or earlier stays in the text, and the pattern
                                // never matches a '*'. Any value the pattern accepts is at least
                                // 29 characters long, so its '*' always lies past index 10.
                                int k = buf.IndexOf('*');
                                if (k > 10)
                                {
                                    buf = buf.Remove(k);
                                }

                                // Seek this pattern 0042.0f,"WMM-2010",12,09,1703
                                if (Regex.Match(buf, @"^[0-9]{4}\.0f,""WMM-[0-9]{4}"",[0-9]{1,2},[0-9]{1,2},[0-9]{4}$").Success)
                                {
                                    wmmVersion = buf;
                                }
                            }
                        }

                        Log.AppendLineFormat("WMM INFO: {0}", wmmVersion);
                    }
                    else
                    {
                        throw new MoskitoException(MoskitoException.ErrorCode.DeviceInfoBadFormat);
                    }
                }
                else
                {
                    MoskitoException exception = new MoskitoException(MoskitoException.ErrorCode.UnableToConnect);
                    exception.Parameters.Add(comm.PortName);
                    throw exception;
                }
            }
            finally
            {
                // This runs on success, on exceptions and on the early abort returns alike.
                if (comm != null && comm.IsOpen)
                {
                    comm.Close();
                }
            }

            ProgressStep++;
        }

        /// <summary>
        /// Adds the character codes after index 0, which skips the leading '&lt;'. Each code is
        /// truncated to a byte and the total wraps mod 256. Example: "&lt;AB" gives 65 + 66 = 131,
        /// which is 0x83. A running sum of 300 would become 44.
        /// </summary>
        private static byte CalcCheckSum(string line)
        {
            byte csum = 0;
            for (int k = 1; k < line.Length; k++)
            {
                csum += (byte)line[k];
            }
            return csum;
        }

        /// <summary>
        /// Accepts the reply only when every line meets four conditions: exactly four
        /// comma-separated fields, a numeric second field, a hex checksum after the first '*' equal
        /// to CalcCheckSum of the text before it, and a match with one of the eleven tag patterns.
        /// The first failing line returns false. An empty reply splits into one empty line, which
        /// fails the four-field test.
        /// </summary>
        private static bool CheckLines(string buf)
        {
            string[] lines = buf.Trim().Split('\r');

            // Since some strings have optional parameters
            // (for example, WMM info or anything released before Nucleus Part),
            // all the patterns are optional.
            const int lineCount = 11;
            string[] patterns = new string[lineCount];
            string tag = "";

            for (int i = 0; i < lineCount; i++)
            {
                switch (i)
                {
                    case 0: tag = "PROD"; break;
                    case 1: tag = "ART"; break;
                    case 2: tag = "OPTART"; break;
                    case 3: tag = "SERIALNR"; break;
                    case 4: tag = "SW"; break;
                    case 5: tag = "OPT"; break;
                    case 6: tag = "BTL"; break;
                    case 7: tag = "HW"; break;
                    case 8: tag = "LRFSW"; break;
                    case 9: tag = "LRFDSP"; break;
                    case 10: tag =  "DMCSW"; break;

                }
                // Each pattern requires a 1–2 digit index, the quoted tag and a quoted value made
                // of letters, digits, spaces, '.', '-' or '/', followed by '*' and two hex digits.
                // The regex is not anchored and is used with IgnoreCase, so lowercase values also
                // pass and text around the match is not checked.
                patterns[i] = "<SYS;VERS,[0-9]{1,2},\"" + tag + "\",\"[A-Z 0-9\\.\\-/]+\"\\*[A-F0-9]{2}";
            }

            foreach (string line in lines)
            {
                // Split the line into multipart individual string
                string[] fields = line.Split(',');

                if (fields.Length != 4)
                {
                    return false;
                }

                // The index value must be a number
                int index;
                // The parsed index is only validated and never compared with the line's position,
                // so lines may arrive in any order.
                if (!int.TryParse(fields[1], out index))
                {
                    return false;
                }

                // Check checkSum
                fields = line.Split('*');
                int csum, n;
                // Uses the text after the first '*'; a line with no '*' fails.
                if (fields.Length < 2 || !int.TryParse(fields[1], System.Globalization.NumberStyles.HexNumber, null, out csum))
                {
                    return false;
                }
                n = CalcCheckSum(fields[0]);
                if (csum != n)
                {
                    return false;
                }

                try
                {
                    // When it fails, then it's a problem
                    bool isMatching = false;
                    for (int k = 0; k < patterns.Length; k++)
                    {
                        // A new Regex is built for each pattern and line. An exception while
                        // matching counts as a failed line instead of escaping.
                        Regex regex = new Regex(patterns[k], RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        Match match = regex.Match(line);
                        if (match.Success)
                        {
                            isMatching = true;
                            break;
                        }
                    }
                    if (isMatching)
                    {
                        continue;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }


        #endregion

        /// <summary>
        /// Sends &gt;SYS;INFO twice, 220 ms apart, then polls every 10 ms for up to 600 ms until 15
        /// bytes are buffered. After 100 ms more, the reply counts as valid if it contains
        /// &lt;SYS;INFO, anywhere. Returns false on an abort or a short reply, and leaves comm open
        /// for the caller.
        /// </summary>
        public static bool IsFirmwareResponding( MoskitoChannel comm )
        {
            comm.SendCommand(">SYS;INFO\r");

            Interface.Sleep(220);

            // Check if abort requested by user
            if (Interface.DownloadAborted)
            {
                return false;
            }

            comm.SendCommand(">SYS;INFO\r");

            AlarmClock aclock = AlarmClock.WillRingIn(600).Milliseconds.And.RingsWhenDownloadAborted;
            while (comm.BytesToRead < 15 && !aclock.Rang())
            {
                Interface.Sleep(10);
            }

            // Check if abort requested by user
            if (Interface.DownloadAborted)
            {
                return false;
            }

            if (comm.BytesToRead >= 15)
            {
                Interface.Sleep(100);
                string buf = comm.ReadExisting();
                if (buf.Contains("<SYS;INFO,"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Repeats RunUnsafe's exchange without logging or throwing. Any connect failure, abort,
        /// short or badly formatted reply, or exception returns null, and finally closes the
        /// channel. A field stays null when its tag is absent, and WmmVersion stays null when the
        /// WMM query fails.
        /// </summary>
        public static DeviceVersionInfo GetVersionInfo()
        {
            DeviceVersionInfo versionInfo = new DeviceVersionInfo();

            MoskitoChannel comm = null;

            try
            {
                if( !MoskitoApplicationDownloader.ConnectFirmware(out comm) )
                {
                    return null;
                }

                // get version
                comm.SendCommand(">SYS;VERS\r");

                // timeout = 6s.
                AlarmClock aclock = AlarmClock.WillRingIn(6).Seconds.And.RingsWhenDownloadAborted;
                while (!aclock.Rang() && comm.BytesToRead < 10)
                {
                    // Nothing to check
                }

                // Check if abort requested by user
                if (Interface.DownloadAborted)
                {
                    return null;
                }

                if (comm.BytesToRead >= 10)
                {
                    // Wait rest of the response.
                    Interface.Sleep(500);
                    string buf = comm.ReadExisting();
                    if (buf.Contains("<OK*9A\r"))
                    {
                        // Remove "<OK*9A" string inserted at the end of first line
                        buf = buf.Replace("<OK*9A\r", "");

                        if( !CheckLines( buf ) )
                        {
                            return null;
                        }

                        // Remove check sum at the end of every line.
                        buf = Regex.Replace(buf, @"\*[A-F0-9][A-F0-9]", "");

                        // Split the whole thing in several lines
                        string[] lines = buf.Trim().Split('\r');

                        foreach (string line in lines)
                        {
                            // Split every line in 4 parts with , as separator.
                            // First part ( index ) not interesting
                            // Second part also not interesting
                            // Third part is the version's name tag
                            // Fourth part is the version itself
                            //
                            // Example :
                            // SYS;VERS,1,"SW","3.0.1 E0012"
                            string[] parts = line.Split(',');
                            // CheckLines guaranteed four comma fields per line, and the value
                            // pattern allows no comma, so parts[2] and parts[3] exist. The leading
                            // '<' stays on parts[0], which is ignored.
                            string nameTag = parts[2].Trim('\"');
                            string version = parts[3].Trim('\"');
                            // Tags other than these four, such as PROD or HW, are skipped. A
                            // repeated tag keeps its last value.
                            switch (nameTag)
                            {
                                case "SW":
                                    versionInfo.MoskitoAppVersion = version;
                                    break;
                                case "LRFSW":
                                    versionInfo.NucleusAppVersion = version;
                                    break;
                                case "LRFDSP":
                                    versionInfo.DspVersion = version;
                                    break;
                                case "DMCSW":
                                    versionInfo.DmcVersion = version;
                                    break;
                            }
                        }

                        comm.SendCommand(">WMM;INFO\r");

                        aclock = AlarmClock.WillRingIn(1).Seconds.And.RingsWhenDownloadAborted;
                        while (!aclock.Rang() && comm.BytesToRead < 20)
                        {
                            // Wait
                        }

                        if (comm.BytesToRead >= 20)
                        {
                            Interface.Sleep(300);
                            buf = comm.ReadExisting();
                            if (buf.Contains("<OK*9A"))
                            {
                                buf = buf.Replace("<WMM;INFO,", "");
                                int k = buf.IndexOf('*');
                                if (k > 10)
                                {
                                    buf = buf.Remove(k);
                                }

                                // Seek this pattern 0042.0f,"WMM-2010",12,09,1703
                                if (Regex.Match(buf, @"^[0-9]{4}\.0f,""WMM-[0-9]{4}"",[0-9]{1,2},[0-9]{1,2},[0-9]{4}$").Success)
                                {
                                    versionInfo.WmmVersion = buf;
                                }
                            }
                        }

                        return versionInfo;
                    }
                }

                // Reached when fewer than 10 bytes arrived in time or the OK line is absent.
                return null;
            }
            catch
            {
                return null;
            }
            finally
            {
                if (comm != null && comm.IsOpen)
                {
                    comm.Close();
                }
            }
        }

        /// <summary>
        /// A plain holder filled by GetVersionInfo. Each field holds the value with its quotes
        /// removed, or null.
        /// </summary>
        public class DeviceVersionInfo
        {
            public string MoskitoAppVersion;
            public string NucleusAppVersion;
            public string DspVersion;
            public string DmcVersion;
            public string WmmVersion;
        }

        /// <summary>
        /// Sends &gt;SYS;NMEA,0 over a fresh firmware connection and pauses 50 ms before closing
        /// it. Connection failures and exceptions are swallowed, so callers get no sign of whether
        /// it worked.
        /// </summary>
        public static void TurnOffNMEA()
        {
            MoskitoChannel comm = null;
            try
            {
                if (!MoskitoApplicationDownloader.ConnectFirmware(out comm))
                {
                    return;
                }

                comm.SendCommand(">SYS;NMEA,0\r");
                Interface.Sleep(50);

            }
            catch
            {
                return;
            }
            finally
            {
                if (comm != null && comm.IsOpen)
                {
                    comm.Close();
                }
            }
        }
    }
}
