/*
 * Turns an XML configuration file into a list of device command lines at construction time and
 * later sends them one by one to the running MOSKITO firmware. The constructor parses eagerly, so
 * a malformed file throws FileBadFormat before any connection is made. RunUnsafe connects through
 * MoskitoApplicationDownloader.ConnectFirmware, sends three SYS commands that must each return
 * <OK, then writes each stored line and waits for its <OK, advancing progress once per line. Run
 * closes the channel held in sp afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using Nucleus_Library;
using VtxUtils;
using CommLib;

namespace Moskito_Library
{
    /// <summary>
    /// Enables you to download configurations to a MOSKITO device.
    /// </summary>
    public class MoskitoConfigDownloader : DownloadStep
    {
        string _fileName;
        string _fileContent;
        /// <summary>
        /// One complete command line per item element, in document order, each ending with a
        /// carriage return; RunUnsafe sends them unchanged.
        /// </summary>
        List<string> _commands;
        MoskitoChannel sp;
        
        /// <summary>
        /// Initialisiert den Downloader, um eine Konfiguration auf einen Mcu herunterzuladen.
        /// </summary>
        /// <param name="fileName">Vollständiger Pfad zum Konfigurationsdateinamen.</param>
        /// <param name="fileContent">Inhalt der Konfigurationsdatei als String</param>
        public MoskitoConfigDownloader(string fileName, string fileContent)
        {
            _fileName = fileName;
            _fileContent = fileContent;
            _commands = new List<string>();
            try
            {
                using (StringReader reader = new StringReader(_fileContent))
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.DtdProcessing = DtdProcessing.Parse;
                    settings.XmlResolver = null;
                    XPathDocument doc = new XPathDocument(XmlReader.Create(reader, settings));
                    XPathNavigator nav = doc.CreateNavigator();
                    // Every configuration element under any config element is read; its cmd
                    // attribute is the prefix shared by all its item children, or empty when
                    // missing.
                    XPathNodeIterator itCfgs = nav.Select("//config/configuration");
                    foreach (XPathNavigator navCfg in itCfgs)
                    {
                        string cmd = "";
                        XPathNavigator nvNCmd = navCfg.SelectSingleNode("@cmd");
                        if (nvNCmd != null)
                        {
                            cmd = nvNCmd.Value;
                        }
                        // no_quotation_marks is looked up in the same namespace as cmd, the empty
                        // namespace when cmd is absent.
                        string attributeNamespace = nvNCmd != null ? nvNCmd.NamespaceURI : "";
                        XPathNodeIterator itItems = navCfg.Select("item");
                        foreach (XPathNavigator navItem in itItems)
                        {
                            string cmdLine;
                            // GetAttribute gives an empty string for a missing attribute, so only
                            // a value equal to true in any letter case turns quoting off; e.g.
                            // prefix P and item v give P"v" plus CR, or Pv plus CR without quotes.
                            if (navItem.GetAttribute("no_quotation_marks", attributeNamespace).ToLower().Equals("true"))
                            {
                                cmdLine = cmd + navItem.Value + "\r";
                            }
                            else
                            {
                                cmdLine = cmd + "\"" + navItem.Value + "\"\r";
                            }
                            _commands.Add(cmdLine);
                        }
                    }
                }
            }
            catch (System.Xml.XmlException)
            {
                // Only XmlException is mapped to FileBadFormat with the file name; other errors
                // pass through unchanged.
                MoskitoException ex = new MoskitoException( MoskitoException.ErrorCode.FileBadFormat);
                ex.Parameters.Add(_fileName);
                throw ex;
            }

            // One progress step per command; a file with no items gives zero steps and RunUnsafe
            // then sends only the three SYS commands.
            ProgressStepCount = _commands.Count;
            ProgressWeight = 20; 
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
            Log.AppendLine(Localization.Key.Download_MoskitoDeviceConfiguration);
            Log.AppendLine(Localization.Key.Download_MoskitoDeviceConfiguration_Underline);

            Log.AppendLine(LanguageData.Instance.GetText("DownloadProgress"));

            bool isFirmwareRunning = MoskitoApplicationDownloader.ConnectFirmware(out sp);
            if (!isFirmwareRunning)
            {
                MoskitoException ex = new MoskitoException( MoskitoException.ErrorCode.UnableToConnect);
                ex.Parameters.Add(MoskitoComm.PortName);
                throw ex;
            }

            // Leftover input is dropped so the first <OK check sees only the reply to SYS;SERV;
            // each SYS command gets a fixed 500 ms before its reply is checked.
            sp.ReadExisting();
            sp.SendCommand(">SYS;SERV,0198E5D3h,F021E30Eh,502DE90Fh\r");
            VtxUtils.Interface.Sleep(500);
            if (!sp.ReadExisting().Contains("<OK"))
            {
                MoskitoException ex = new MoskitoException( MoskitoException.ErrorCode.UnableToConnect);
                ex.Parameters.Add(MoskitoComm.PortName);
                throw ex;
            }

            sp.SendCommand(">SYS;PROD,0000F039h,FC032060h,7238E03Ah\r");
            VtxUtils.Interface.Sleep(500);
            if (!sp.ReadExisting().Contains("<OK"))
            {
                MoskitoException ex = new MoskitoException( MoskitoException.ErrorCode.UnableToConnect);
                ex.Parameters.Add(MoskitoComm.PortName);
                throw ex;
            }

            sp.SendCommand(">SYS;OPT,74AEFFB7h,CE1E21C0h,43441F9Eh\r");
            VtxUtils.Interface.Sleep(500);
            if (!sp.ReadExisting().Contains("<OK"))
            {
                MoskitoException ex = new MoskitoException( MoskitoException.ErrorCode.UnableToConnect);
                ex.Parameters.Add(MoskitoComm.PortName);
                throw ex;
            }

            foreach (string cmdLine in _commands)
            {
                sp.Write(cmdLine);
                VtxUtils.AlarmClock timeout = VtxUtils.AlarmClock.WillRingIn(1).Second.And.RingsWhenDownloadAborted;
                // A new 1 s alarm per command; partial reads are joined until <OK appears, so a
                // reply split across chunks is still recognised.
                string response = sp.ReadExisting();
                while (!timeout.Rang() && !response.Contains("<OK"))
                {
                    response += sp.ReadExisting();
                }
                if (VtxUtils.Interface.DownloadAborted)
                {
                    return;
                }
                // On failure the trimmed command and reply go into MoskitoConfigFailed; commands
                // already sent stay applied since nothing is undone.
                if (!response.Contains("<OK"))
                {
                    VtxUtils.Interface.Sleep(250);        // to give mobile plenty of time to execute the command
                    response += sp.ReadExisting();
                    MoskitoException ex = new MoskitoException( MoskitoException.ErrorCode.MoskitoConfigFailed);
                    ex.Parameters.Add(cmdLine.Trim());
                    ex.Parameters.Add(response.Trim()); 
                    throw ex;
                }
                ProgressStep += 1;
            }
            Log.Append(LanguageData.Instance.GetText("DownloadDone"));
            Log.Append(LanguageData.Instance.GetText("Done") + "\r\n");
            Log.AppendLine("");
        }
    }
}
