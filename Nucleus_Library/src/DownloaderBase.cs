/*
 * Runs a staged device download on a background STA thread. A derived class supplies Download,
 * which can call DownloadThrowing to resolve and check the file paths, load the data, and then run
 * the main-controller, parameter-file and DSP stages in that order, each unless its Skip flag is
 * set, before reading device information. Every step appends its text to one shared Log.
 * Cancellation is cooperative: Cancel sets the global Interface.DownloadAborted flag, and each
 * stage checks that flag after every device call and returns early. SuccessChanged and Success
 * become true only when the whole sequence finishes without an abort.
 */
namespace Nucleus_Library
{
    using System;
    using System.Collections.Generic;
    using System.Media;
    using System.Threading;
    using VtxUtils;

    /// <summary>
    /// Base class for downloader, specialized versions implement the Download() method
    /// using the Download() method of their corresponding 'back-ends' like FW, DSP,
    /// Param downloaders - those classes are specialized versions of the ProgDeviceBase.
    /// </summary>
    [Obsolete("Not used anywhere", true)]
    public abstract class DownloaderBase
    {
        #region Private variables.
        /// <summary>
        /// Set by StartDownload before the worker thread starts, and read by the stage methods on
        /// that thread through Input.
        /// </summary>
        private DownloaderInput _input;
        /// <summary>
        /// Null until StartDownload runs and again after Cancel; IsRunning reports false while it
        /// is null.
        /// </summary>
        private Thread _thread = null;
        protected bool _success; // true in case of success
        protected bool _successChanged; // true in case _success has been changed

        /// <summary>
        /// The same Log instance is handed to the path resolver and the data loader in
        /// DownloadThrowing, so their messages and the stage texts end up in one log.
        /// </summary>
        Log _log = new Log();
        #endregion

        #region Protected methods.
        /// <summary>
        /// Entry point of the worker thread created in StartDownload; this class does not catch
        /// exceptions thrown from it.
        /// </summary>
        protected abstract void Download();
        #endregion

        #region Public properties.
        /// <summary>
        /// Returns null until StartDownload has been called.
        /// </summary>
        protected DownloaderInput Input { get { return this._input; } }
        #endregion

        #region Public methods.
        /// <summary>
        /// Returns true if the downloader ended with success
        /// </summary>
        public bool Success { get { return this._success; } }

        /// <summary>
        /// Returns true if the value of sucess has been changed - use together
        /// with Success
        /// </summary>
        public bool SuccessChanged { get { return this._successChanged; } }

        /// <summary>
        /// Used for communication with NUCLEUS presentation layer.
        /// </summary>
        public Log Log { get { return this._log; } }

        /// <summary>
        /// Starts the downloader thread.
        /// </summary>
        /// <param name="input">Arguments for the downloader.</param>
        public void StartDownload(DownloaderInput input)
        {
            // Stored before the thread starts, so Download sees the new arguments.
            this._input = input;
            // Clears an abort left over from an earlier run; otherwise the new run would stop at
            // its first abort check.
            Interface.DownloadAborted = false;

            // Reset so that a caller polling SuccessChanged does not read the previous run's
            // result.
            this._successChanged = false;
            // Download runs on its own thread, so StartDownload returns immediately.
            this._thread = new Thread(Download);
            // The apartment state has to be set before Start is called.
            this._thread.SetApartmentState(ApartmentState.STA);
            this._thread.Start();
        }

        /// <summary>
        /// Cancels the downloader thread.
        /// </summary>
        public void Cancel()
        {
            // Makes the worker return at its next abort check.
            Interface.DownloadAborted = true;
            // Start tick for a wait of up to 10000 ms, polled every 100 ms.
            int timeout = Environment.TickCount;

            while (this.IsRunning() && (Environment.TickCount - timeout < 10000))
            {
                Thread.Sleep(100);
            }

            // If the worker is still running after the wait, it is ended with Thread.Abort.
            if (this.IsRunning())
            {
                this._thread.Abort();
            }

            // Waits until the thread has really terminated, including after an abort, before the
            // reference is dropped.
            this._thread.Join();
            this._thread = null;

            // To release aborted thread resouces immediately.
            GC.Collect();

            // Cleared only after the worker is gone, so the flag cannot be reset while the worker
            // still needs to see it.
            Interface.DownloadAborted = false;
        }

        /// <summary>
        /// Tells whether the downloader thread is running.
        /// </summary>
        /// <returns>True if running, false if not.</returns>
        public bool IsRunning()
        {
            // Null before the first start and after Cancel.
            if (this._thread == null)
            {
                return false;
            }

            // Only the exact values Running and WaitSleepJoin count. An unstarted or stopped
            // thread, or one whose state carries other flags such as AbortRequested, reports
            // false.
            ThreadState state = this._thread.ThreadState;

            return (state == ThreadState.Running) || (state == ThreadState.WaitSleepJoin);
        }
        #endregion

        #region Protected methods - throwing.
        /// <summary>
        /// Runs the full sequence. Exceptions from path checking, data loading or any stage, such
        /// as a NucleusException for a missing file or a failed connection, propagate to the
        /// caller. startupPath is passed on to DownloaderData.Run.
        /// </summary>
        protected void DownloadThrowing(string startupPath)
        {
            // Both flags start false, so an abort or an exception leaves Success false and
            // SuccessChanged false.
            this._successChanged = false;
            this._success = false;
            // Rebuilds the shared progress items for this run.
            Progress.Instance.Reset();
            DownloaderPathResolver resolver = new DownloaderPathResolver(this.Input, this.Log);
            // Throws before any device connection if the file of a stage that is not skipped does
            // not exist.
            resolver.Run();

            // Load data.
            DownloaderData data = new DownloaderData(this.Input, resolver, this.Log);
            data.Run(startupPath);

            // After each step an abort returns at once, without logging success and without
            // setting the flags.
            if (Interface.DownloadAborted)
            {
                return;
            }

            // Each stage writes its two heading texts and then either the skipped note or its own
            // progress lines.
            this.Log.Append(LanguageData.Instance.GetText("MC.Title") + "\r\n");
            this.Log.Append(LanguageData.Instance.GetText("MC.TitleU") + "\r\n");

            if (this.Input.SkipMc)
            {
                this.Log.Append(LanguageData.Instance.GetText("DownloadSkipped") + "\r\n\r\n");
            }
            else
            {
                // Main controller firmware.
                this.DownloadMC(data.MainControllerData64, data.MainControllerData128, data.ConfigBytes);

                if (Interface.DownloadAborted)
                {
                    return;
                }

                Log.Append(LanguageData.Instance.GetText("MC.FirmwareSucess") + "\r\n");
                this.Log.Append("\r\n");
            }

            this.Log.Append(LanguageData.Instance.GetText("Param.Title") + "\r\n");
            this.Log.Append(LanguageData.Instance.GetText("Param.TitleU") + "\r\n");

            if (this.Input.SkipParamFile)
            {
                this.Log.Append(LanguageData.Instance.GetText("DownloadSkipped") + "\r\n\r\n");
            }
            else
            {
                // Short list downloading process.
                DownloadParamFile(data.ParamFile);

                if (Interface.DownloadAborted)
                {
                    return;
                }

                this.Log.Append(LanguageData.Instance.GetText("Param.Success") + "\r\n");
                this.Log.Append("\r\n");
            }

            this.Log.Append(LanguageData.Instance.GetText("Dsp.Title") + "\r\n");
            this.Log.Append(LanguageData.Instance.GetText("Dsp.TitleU") + "\r\n");

            if (this.Input.SkipDsp)
            {
                this.Log.Append(LanguageData.Instance.GetText("DownloadSkipped") + "\r\n\r\n");
            }
            else
            {
                // Receives the DSP file content prepared by DownloaderData.
                DownloadDSP(data.FileDspBinary);

                if (Interface.DownloadAborted)
                {
                    return;
                }

                this.Log.Append(LanguageData.Instance.GetText("Dsp.Success") + "\r\n");
                this.Log.Append("\r\n");
            }

            // Reading device information.
            ReadInfo();

            // ReadInfo runs even when all three stages were skipped.
            if (Interface.DownloadAborted)
            {
                return;
            }

            // These run last, so the success flags are set only after every step has finished
            // without an abort or an exception.
            SystemSounds.Asterisk.Play();
            this._successChanged = true;
            this._success = true;
        }

        /// <summary>
        /// Connects, downloads the first block list, passes the second list to Verify, then writes
        /// and checks the config bytes if there are any, and finally disconnects.
        /// </summary>
        private void DownloadMC(List<DataBlock> mainControllerData64, List<DataBlock> mainControllerData128,
            Dictionary<byte, byte> configBytes)
        {
            // The using block disposes the downloader on every exit, including the early abort
            // returns, which skip the explicit Disconnect.
            using (MCSwDownloader mainControllerSwDownloader = new MCSwDownloader())
            {
                this.Log.Append(LanguageData.Instance.GetText("DownloadProgress") + "\r\n");

                bool isConnected = mainControllerSwDownloader.Connect(this.Log, this.Input.CommChannel);

                // Checked before the connect result, so an abort is not reported as a connection
                // failure.
                if (Interface.DownloadAborted)
                {
                    return;
                }

                if (isConnected == false)
                {
                    // The port name goes into the exception, which propagates out of
                    // DownloadThrowing.
                    throw new NucleusException(NucleusException.ErrorCode.UnableToConnect) { Parameter = this.Input.CommChannel.PortName };
                }

                // Appended without a newline, so the "Done" text written after the download
                // completes the same log line.
                this.Log.Append(LanguageData.Instance.GetText("DownloadDone"));
                mainControllerSwDownloader.Download(mainControllerData64);

                if (Interface.DownloadAborted)
                {
                    return;
                }

                this.Log.Append(LanguageData.Instance.GetText("Done") + "\r\n");

                // Verify mc data.
                this.Log.Append(LanguageData.Instance.GetText("VerifyProgress") + "\r\n");
                this.Log.Append(LanguageData.Instance.GetText("VerifyDone"));
                mainControllerSwDownloader.Verify(mainControllerData128);

                if (Interface.DownloadAborted)
                {
                    return;
                }

                this.Log.Append(LanguageData.Instance.GetText("Done") + "\r\n");

                // Download config bytes.
                if (configBytes.Count > 0)
                {
                    this.Log.Append(LanguageData.Instance.GetText("MC.ConfigBytesDownload"));
                    mainControllerSwDownloader.DownloadConfigBits(configBytes);

                    if (Interface.DownloadAborted)
                    {
                        return;
                    }

                    this.Log.Append(LanguageData.Instance.GetText("Done") + "\r\n");

                    // Verify Config Bits.
                    this.Log.Append(LanguageData.Instance.GetText("MC.ConfigBytesVerify"));
                    // A false result is only logged as failed; it does not throw, so the stage is
                    // still logged as a success.
                    bool verified = mainControllerSwDownloader.VerifyConfigBits(configBytes);

                    if (Interface.DownloadAborted)
                    {
                        return;
                    }

                    if (verified == true)
                    {
                        this.Log.Append(LanguageData.Instance.GetText("Done") + "\r\n");
                    }
                    else
                    {
                        this.Log.Append(LanguageData.Instance.GetText("Failed") + "\r\n");
                    }
                }

                // Close port.
                mainControllerSwDownloader.Disconnect();
            }
        }

        /// <summary>
        /// Downloads and verifies the param file.
        /// </summary>
        /// <param name="fileContent">Content of a param file.</param>
        private void DownloadParamFile(string fileContent)
        {
            // Source parameters.
            List<ParamFileHandler.Item> sourceList = new List<ParamFileHandler.Item>();

            // Destination parameters.
            List<ParamFileHandler.Item> destinationList = new List<ParamFileHandler.Item>();

            // Parsing the content of the source file.
            ParamFileHandler.ParseParamFile(fileContent, sourceList);

            // sourceList is parsed before connecting, so a malformed file throws from
            // ParseParamFile before the device is touched.
            using (ParamFileDownloader paramFileDownloader = new ParamFileDownloader())
            {
                this.Log.Append(LanguageData.Instance.GetText("DownloadProgress") + "\r\n");
                paramFileDownloader.Connect(this.Input.CommChannel);

                if (Interface.DownloadAborted)
                {
                    return;
                }

                this.Log.Append(LanguageData.Instance.GetText("DownloadDone"));
                // Sends the raw file text, not the parsed list.
                paramFileDownloader.Download(fileContent);

                if (Interface.DownloadAborted)
                {
                    return;
                }

                this.Log.Append(LanguageData.Instance.GetText("Done") + "\r\n");
                this.Log.Append(LanguageData.Instance.GetText("VerifyProgress") + "\r\n");
                // destinationList starts empty and is compared with sourceList afterwards.
                paramFileDownloader.Verify(destinationList);

                if (Interface.DownloadAborted)
                {
                    return;
                }

                this.Log.Append(LanguageData.Instance.GetText("VerifyDone"));
                // Throws VerificationFailed if any source id is missing from destinationList or
                // has a different value there.
                ParamFileHandler.EnsureListsAreEqual(sourceList, destinationList);
                this.Log.Append(LanguageData.Instance.GetText("Done") + "\r\n");
            }
        }

        /// <summary>
        /// Updates the DSP software.
        /// </summary>
        /// <param name="fileDSPBinContent">File DSP binary content.</param>
        private void DownloadDSP(string fileDSPBinContent)
        {
            // Unlike the other stages there is no connect step here; only Download is called.
            using (DSPSwDownloader dspSwDownloader = new DSPSwDownloader())
            {
                this.Log.Append(LanguageData.Instance.GetText("DownloadProgress") + "\r\n");

                if (Interface.DownloadAborted)
                {
                    return;
                }

                this.Log.Append(LanguageData.Instance.GetText("DownloadDone"));

                dspSwDownloader.Download(fileDSPBinContent);

                if (Interface.DownloadAborted)
                {
                    return;
                }

                this.Log.Append(LanguageData.Instance.GetText("Done") + "\r\n");
            }
        }


        /// <summary>
        /// Reading some device information.
        /// </summary>
        private void ReadInfo()
        {
            this.Log.Append(LanguageData.Instance.GetText("Info.Title") + "\r\n");
            this.Log.Append(LanguageData.Instance.GetText("Info.TitleU") + "\r\n");
            // The text returned by DeviceInformation.Read is appended to the log as it is.
            this.Log.Append(DeviceInformation.Read(this.Input.CommChannel));
        }
        #endregion
    }
}
