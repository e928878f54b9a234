using System;
using static Moskito_Library.DeviceInformation;
using VtxUtils;
using NLog;
using CommLib;
using Nucleus_Library;

namespace Moskito_Library
{
    /// <summary>
    /// Base for one stage of an upgrade. The root updater reads ProgressStepCount and ProgressStep
    /// to build overall progress, and each count is scaled by ProgressWeight.
    /// </summary>
    public abstract class DownloadStep
    {
        private DateTime startTime;         // Time when Run was called
        private TimeSpan elapsedTime;       // Time elapsed from when Run was called to when it returned

        // We need to keep simple variabels for these, since we could not set progress steps
        // in the base class otherwise, one of the problems of having the progress step loop in
        // one class.
        private int _progressStepCount;     // How many device progress steps are there in this step or
                                            // do we want to use for this step? ProgressWeight specifies
                                            // the weight of this value
        private int _progressStep;          // The current step of the sent device progress steps.
                                            // Limited within 0 to ProgressStepCount

        // For weighting progress step and count, for example when we only want
        // dmc to represent 10% of the total progress in the upgrade.
        private float _progressWeight = 1f;

        private Log _log;                   // Log to append text to

        // Optional property set by DeviceProgrammer, which might be available
        // for communication with the device additionally to the TransparencyMode
        // communication. Is null if not available.
        private DeviceVersionInfo deviceInfo;

        protected abstract void RunUnsafe();

        /// <summary>
        /// The number of progress steps this part of the program has, not counting
        /// any subparts this part may have.
        /// The root updater will read this value to know how many progress steps
        /// there are when starting to run a part. It must not change after the Run
        /// method has started.
        /// </summary>
        public int ProgressStepCount
        {
            get { return _progressStepCount; }
            set { _progressStepCount = value; }
        }
        public float WeightedProgressStepCount
        {
            // With the DMC values, 100 steps at weight 10 count as 1000 weighted steps.
            get { return ProgressStepCount * _progressWeight; }
        }

        /// <summary>
        /// The progress step this part is at. 
        /// Updated on the fly by the part. 
        /// </summary>
        public int ProgressStep
        {
            get { return _progressStep; }
            set { _progressStep = Math.Max(0, Math.Min(ProgressStepCount, value)); }
        }
        public float WeightedProgressStep
        {
            get { return ProgressStep * _progressWeight; }
        }

        /// <summary>
        /// Specifies how much a progress step in this part will count in the
        /// total weight. For example with dmc being 10% of the choir the code,
        /// we can set Dmc weight to 10f and Cpu be 90f(default weight).
        /// <summary>
        public float ProgressWeight
        {
            get { return _progressWeight; }
            set { _progressWeight = value; }
        }

        /// <summary>
        /// Log reference from the root updater to be able to append text
        /// in text areas, and call Application.DoEvents() to update the
        /// dialog content.
        /// </summary>
        public Log Log
        {
            get { return _log; }
            set { _log = value; }
        }

        public DeviceVersionInfo DeviceInfo
        {
            get { return deviceInfo; }
            set { deviceInfo = value; }
        }

        // Assert that the code is wrapped well by all contexts it is called in,
        // since we use AfterRun and BeforeRun, and have to be sure that
        // none were missed, since elapsedTime and startTime would then be 
        // misinterpreted.
        // This method should also be called by overriding classes if they need
        // to reset some stuff when reran, or if they want to add some preparations
        // to actually run, etc.
        public virtual void Run()
        {
            // Overrides that do extra setup should still end up here, so that the start and
            // elapsed times are set on every run.
            DoRunUnsafe();
        }

        protected void DoRunUnsafe()
        {
            BeforeRun();
            // If RunUnsafe throws, AfterRun is skipped and elapsedTime keeps the value from the
            // previous run.
            RunUnsafe();
            AfterRun();
        }

        protected void BeforeRun()
        {
            startTime = DateTime.Now;
        }

        protected void AfterRun()
        {
            elapsedTime = DateTime.Now.Subtract(startTime);
        }

        // Performs the actions that shall be performed when there is no file to
        // download for this device.
        protected void Skip(string versionToDisplay)
        {
            // The version is shown in the localized "does not match" line.
            Log.AppendLineFormat(Localization.Key.Download_ModuleVersionAlreadyPresent, versionToDisplay);
            // Marks the stage as complete so the overall progress still reaches its end when the
            // stage is skipped.
            ProgressStep = ProgressStepCount;
        }
    }
}
