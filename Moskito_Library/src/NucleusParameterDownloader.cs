/*
 * Downloads a Nucleus parameter file through the Moskito after switching it into transparency mode
 * toward the Nucleus. RunUnsafe parses the content into the expected items, sizes the Param
 * progress by line count and opens transparency. It then uses a ParamFileDownloader to connect,
 * download and read back the programmed items before passing both lists to
 * ParamFileHandler.EnsureListsAreEqual. Run adds a background thread that every 200 ms copies the
 * Nucleus log and the Param progress into this step. Run also turns a NucleusException into a
 * MoskitoException with ProgrammingFailed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CommLib;
using VtxUtils;
using Nucleus_Library;

namespace Moskito_Library
{
    public class NucleusParameterDownloader : DownloadStep
    {
        /// <summary>
        /// The sync thread appends its packed text to Log every 200 ms, and Run appends it once
        /// more when it finishes.
        /// </summary>
        private Log _nucleusLog = new Log();
    
        private string _fileName;
        private string _fileContent;

        public NucleusParameterDownloader( string fileName, string fileContent )
        {
            _fileName = fileName;
            _fileContent = fileContent;
            // Progress is not counted in this class: ProgressStep is copied from
            // Progress.Instance's Param value.
            ProgressStepCount = 100;
            ProgressWeight = 10;
        }

        /// <summary>
        /// Progress is reset before the thread starts, so the first sync reads no old value. Only
        /// NucleusException is translated, and other exceptions pass through unchanged. The finally
        /// block stops the thread and then does one last log copy and progress update, so output
        /// after the last 200 ms tick still reaches Log.
        /// </summary>
        override public void Run() 
        {
            Progress.Instance.Reset();

            Thread nucleusLogThread = new Thread(this.Sync);
            nucleusLogThread.SetApartmentState(ApartmentState.STA);
            nucleusLogThread.Start();
            
            try
            {
                this.DoRunUnsafe();
            }
            catch (NucleusException)
            {
                throw new MoskitoException(MoskitoException.ErrorCode.ProgrammingFailed);
            }
            finally
            {
                nucleusLogThread.Abort();
                this.Log.Append(_nucleusLog.PackToString());
                ProgressStep = Progress.Instance.GetCurrentProgress(Progress.Type.Param);
            }
        }

        /// <summary>
        /// Loops until Run aborts the thread. It writes Log and ProgressStep while the download
        /// runs on the calling thread.
        /// </summary>
        private void Sync()
        {
            while (true)
            {
                // Log contents
                this.Log.Append(_nucleusLog.PackToString());

                // Progress
                ProgressStep = Progress.Instance.GetCurrentProgress(Progress.Type.Param);

                Thread.Sleep(200);
            }
        }

        protected override void RunUnsafe()
        {
            // Localize log texts
            this.Log.AppendLine(Localization.Key.Download_NucleusParameterFile);
            this.Log.AppendLine(Localization.Key.Download_NucleusParameterFile_Underline);
            
            this.Log.AppendFormat(LanguageData.Instance.GetText("CheckingFile"), this._fileName);

            List<ParamFileHandler.Item> itemsToProgram = new List<ParamFileHandler.Item>();
            List<ParamFileHandler.Item> programmedItems = new List<ParamFileHandler.Item>();

            // Parsing happens before transparency mode is opened, so an exception from parsing
            // leaves the device mode untouched.
            ParamFileHandler.ParseParamFile(this._fileContent, itemsToProgram);

            this.Log.Append(LanguageData.Instance.GetText("Ok") + ".\r\n");

            // Find out the progress total size
            int totalLines = 0;
            using (StringReader tmpStream = new StringReader(this._fileContent))
            {
                while (tmpStream.ReadLine() != null)
                {
                    ++totalLines;
                }
            }
            Progress.Instance.Enable(Progress.Type.Param, totalLines);

            MoskitoTransparencyMode.Open(MoskitoTransparencyMode.Device.Nucleus);

            try
            {
                // Each abort check closes transparency and returns early. The finally block closes
                // it again on these paths and on every other exit.
                if (Interface.DownloadAborted)
                {
                    MoskitoTransparencyMode.Close();
                    return;
                }

                // Give some time for the Nucleus to settle down
                Interface.Sleep(1000);

                // Check if abort requested by user
                if (Interface.DownloadAborted)
                {
                    MoskitoTransparencyMode.Close();
                    return;
                }

                using (ParamFileDownloader dload = new ParamFileDownloader())
                {
                    this.Log.AppendLine(LanguageData.Instance.GetText("DownloadProgress"));
                    // Connects over a channel created with the NucleusTransparency configuration
                    // of MoskitoComm.
                    dload.Connect(MoskitoComm.CreateChannel(MoskitoComm.Config.NucleusTransparency));
                    if (Interface.DownloadAborted)
                    {
                        MoskitoTransparencyMode.Close();
                        return;
                    }
                    this.Log.Append(LanguageData.Instance.GetText("DownloadDone"));

                    dload.Download(this._fileContent);
                    if (Interface.DownloadAborted)
                    {
                        MoskitoTransparencyMode.Close();
                        return;
                    }
                    this.Log.AppendLine(LanguageData.Instance.GetText("Done"));

                    this.Log.Append(LanguageData.Instance.GetText("VerifyProgress") + "\r\n");

                    // programmedItems is passed to Verify and then checked together with
                    // itemsToProgram by EnsureListsAreEqual.
                    dload.Verify(programmedItems);
                    if (Interface.DownloadAborted)
                    {
                        MoskitoTransparencyMode.Close();
                        return;
                    }
                    this.Log.Append(LanguageData.Instance.GetText("VerifyDone"));

                    ParamFileHandler.EnsureListsAreEqual(itemsToProgram, programmedItems);
                    this.Log.Append(LanguageData.Instance.GetText("Done") + "\r\n");
                    this.Log.AppendLine("");
                }
                if (Interface.DownloadAborted)
                {
                    MoskitoTransparencyMode.Close();
                    return;
                }
            }
            finally
            {
                MoskitoTransparencyMode.Close();
            }
        }
    }
}
