/*
 * Runs a list of download steps on a background STA thread. It first makes sure a device answers,
 * then gives each step the shared log and, unless the only step is a device query, the device
 * version info, and runs the steps in order with retries. Interface.DownloadAborted is the shared
 * flag: StartDownload clears it, Cancel raises it, and the worker checks it between steps. Success
 * and SuccessChanged are written by the worker for callers to poll. GetCurrentProgress combines
 * the steps' weighted progress into a 0 to 100 percentage.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Moskito_Library;
using VtxUtils;

namespace Moskito_Downloader
{
    class Downloader
    {
        /// <summary>
        /// A single log shared by every step; DownloadThrowing assigns it to each of them before
        /// running.
        /// </summary>
        private readonly Moskito_Library.Log log = new Moskito_Library.Log();
        /// <summary>
        /// Steps run in the order they were added. StartDownload does not clear the list, so a
        /// reused Downloader runs the earlier steps again.
        /// </summary>
        private readonly List<DownloadStep> steps = new List<DownloadStep>();
        private Thread _thread;
        protected bool _success;
        /// <summary>
        /// Set on success and whenever an exception reaches Download. An early return on abort or
        /// on a declined prompt leaves it false.
        /// </summary>
        protected bool _successChanged;

        public bool Success
        {
            get
            {
                return _success;
            }
        }

        public bool SuccessChanged
        {
            get
            {
                return _successChanged;
            }
        }

        public Moskito_Library.Log Log
        {
            get
            {
                return log;
            }
        }

        /// <summary>
        /// Add steps before StartDownload: the worker enumerates this list, and a change during
        /// that enumeration makes the enumerator throw.
        /// </summary>
        public void Add( DownloadStep step )
        {
            steps.Add( step );
        }

        /// <summary>
        /// Clears the abort flag, the change flag and the success flag before the thread starts, so
        /// state from a previous run is not read.
        /// </summary>
        public void StartDownload()
        {
            Interface.DownloadAborted = false;
            _successChanged = false;
            _success = false;

            _thread = new Thread( Download );
            // The worker shows dialogs, so it runs in the single-threaded apartment that WinForms
            // dialogs and COM-based controls require.
            _thread.SetApartmentState( ApartmentState.STA );
            _thread.Start();
        }

        public void Cancel()
        {
            Interface.DownloadAborted = true;

            // Elapsed time comes from int subtraction, which stays correct when TickCount wraps.
            // For example, a start of int.MaxValue - 50 and a current value of int.MinValue + 49
            // give 100.
            int startTime = Environment.TickCount;
            // The loop polls every 100 ms for up to 10 seconds so the worker can stop at its next
            // abort check; only after that is the thread aborted.
            while( IsRunning() && Environment.TickCount - startTime < 10 * 1000 )
            {
                Thread.Sleep( 100 );
            }
            if( IsRunning() )
            {
                _thread.Abort();
            }

            if( _thread != null )
            {
                _thread.Join();
            }

            _thread = null;

            GC.Collect();

            // The flag is cleared again so that code reading it after Cancel does not see an abort
            // from this run.
            Interface.DownloadAborted = false;
        }

        /// <summary>
        /// A thread that has not started yet, runs, or waits counts as running.
        /// </summary>
        public bool IsRunning()
        {
            if( _thread == null )
            {
                return false;
            }

            ThreadState state = _thread.ThreadState;
            // States are compared by equality, so a combined value such as WaitSleepJoin together
            // with AbortRequested counts as not running.
            return state == ThreadState.Unstarted || state == ThreadState.Running || state == ThreadState.WaitSleepJoin;
        }

        /// <summary>
        /// Entry point of the worker thread; no exception leaves it. MoskitoExceptions are logged
        /// and shown, other exceptions are wrapped in a SystemException-coded MoskitoException and
        /// shown, and a thread abort ends silently.
        /// </summary>
        protected void Download()
        {
            try
            {
                DownloadThrowing();
            }
            catch( MoskitoException exception )
            {
                //Pass over success flag before dialog in case of callback
                _successChanged = true;

                // Waits 150 ms after raising the flag and then rechecks the abort flag, so a
                // Cancel that arrives in the meantime suppresses both the log entry and the
                // dialog.
                Thread.Sleep( 150 );

                if( Interface.DownloadAborted )
                {
                    return;
                }

                Log.Append( exception.ErrorIdText );
                Log.Append( ": " );
                Log.Append( exception.ReasonText );
                Log.Append( "\r\n" );

                //Show the fault message after the callbacks have been invoked
                ErrorBox.ShowModal( exception, null );
            }
            catch( ThreadAbortException )
            {
                //Do nothing;
            }
            catch( Exception exception )
            {
                //Pass over success flag before dialog in case of callback
                _successChanged = true;

                Thread.Sleep( 150 );

                // The original message becomes a parameter and its stack trace becomes the
                // additional reason. Unlike the branch above, nothing is appended to Log.
                MoskitoException moe = new MoskitoException( MoskitoException.ErrorCode.SystemException );
                moe.Parameters.Add( exception.Message );
                moe.AdditionalReasonText = "System Exception Stack Trace: " + exception.StackTrace;

                if( Interface.DownloadAborted )
                {
                    return;
                }

                ErrorBox.ShowModal( moe, null );
            }
        }

        /// <summary>
        /// Reports failures by throwing, and Download turns those exceptions into dialogs. An early
        /// return leaves both success flags false.
        /// </summary>
        protected void DownloadThrowing()
        {
            foreach( DownloadStep step in steps )
            {
                step.Log = Log;
            }

            // For a serial link, a failed detection prompts the user up to two times, and each
            // confirmation retries detection. Example: the first and second tries fail, the user
            // confirms both prompts, the third try succeeds, and the download goes on. A USB link
            // gets no retry, and declining a prompt returns without an error.
            if( !MoskitoComm.DetectDevice() )
            {
                bool result = false;
                if( MoskitoComm.CommType == CommLib.CommConfig.CommType.Serial )
                {
                    if( !FormMessage.ShowMessage( MoskitoException.ErrorCode.UnableToDetectDevice_Serial, null ) )
                    {
                        return;
                    }

                    result = MoskitoComm.DetectDevice();

                    if( !result )
                    {
                        if( !FormMessage.ShowMessage( MoskitoException.ErrorCode.UnableToDetectDevice_Serial, null ) )
                        {
                            return;
                        }

                        result = MoskitoComm.DetectDevice();
                    }
                }

                if( !result )
                {
                    MoskitoException.ErrorCode code;
                    if( MoskitoComm.CommType == CommLib.CommConfig.CommType.Serial )
                    {
                        code = MoskitoException.ErrorCode.UnableToDetectDevice_Serial;
                    }
                    else
                    {
                        code = MoskitoException.ErrorCode.UnableToDetectDevice_Usb;
                    }

                    throw new MoskitoException( code ) {Parameters = {MoskitoComm.PortName}};
                }
            }

            // Runs for serial and USB links alike, after detection has succeeded.
            if( !MoskitoComm.CheckUsbDevice() )
            {
                throw new MoskitoException( MoskitoException.ErrorCode.UsbDeviceCheckFailed );
            }

            //Turn off NMEA
            DeviceInformation.TurnOffNMEA();

            // && binds tighter than ||, so version info is read unless the list holds exactly one
            // step that is a DeviceInformation or a DeviceChecker. A single DeviceChecker skips
            // it; a DeviceInformation plus one other step reads it.
            if( steps.Count != 1 || steps[0].GetType() != typeof( DeviceInformation ) && steps[0].GetType() != typeof( DeviceChecker ) )
            {
                log.AppendLine( Moskito_Library.Localization.Key.Download_DeviceInformation_Versions );
                DeviceInformation.DeviceVersionInfo versions = DeviceInformation.GetVersionInfo();
                // A null result leaves each step's DeviceInfo as it was.
                if( versions != null )
                {
                    foreach( DownloadStep step in steps )
                    {
                        step.DeviceInfo = versions;
                    }
                }
            }

            //
            // Run the downloader steps
            //
            foreach( DownloadStep step in steps )
            {
                // Abort is only checked between steps; a step that is already running is not
                // interrupted by this check.
                if( Interface.DownloadAborted )
                {
                    return;
                }

                // iRetry counts the runs left for this step: 3 normally, and 1 for the three
                // listed types. iAttempt counts the confirmation prompts still available.
                int iRetry = 3;
                int iAttempt = 2;
                if( step.GetType() == typeof( DeviceInformation ) || step.GetType() == typeof( DeviceChecker ) || step.GetType() == typeof( MoskitoApplicationDownloader ) )
                {
                    iRetry = 1;
                }

                while( iRetry > 0 )
                {
                    try
                    {
                        step.Run();
                        iRetry = 0;
                    }
                    catch( MoskitoException exception )
                    {
                        iRetry--;
                        // A timeout while DeviceInformation is the only step prompts the user.
                        // Confirming gives iRetry = 2, then 1; after that the timeout is thrown.
                        if( steps.Count == 1 && step.GetType() == typeof( DeviceInformation ) && MoskitoException.IsError( exception, MoskitoException.ErrorCode.UnableToConnect ) )
                        {
                            if( iAttempt == 0 )
                            {
                                throw exception;
                            }

                            if( !FormMessage.ShowMessage( MoskitoException.ErrorCode.UnableToConnect, exception ) )
                            {
                                return;
                            }

                            iRetry = iAttempt--;
                        }

                        // Trace for a MoskitoApplicationDownloader that keeps failing with
                        // UnableToConnect. iRetry goes from 1 to 0, and a confirmed prompt sets
                        // iRetry 2 and iAttempt 1. The next failure takes iRetry to 1, and a
                        // second prompt sets iRetry 1 and iAttempt 0. The third failure takes
                        // iRetry to 0, this block is skipped, and the exception is thrown.
                        if( iAttempt > 0 && step.GetType() == typeof( MoskitoApplicationDownloader ) && MoskitoException.IsError( exception, MoskitoException.ErrorCode.UnableToConnect ) )
                        {
                            if( iAttempt == 0 )
                            {
                                return;
                            }

                            if( !FormMessage.ShowMessage( MoskitoException.ErrorCode.UnableToConnect, exception ) )
                            {
                                return;
                            }

                            iRetry = iAttempt--;
                        }

                        if( iAttempt > 0 && step.GetType() == typeof( MoskitoApplicationDownloader ) && MoskitoException.IsError( exception, MoskitoException.ErrorCode.CommunicationError ) )
                        {
                            if( iAttempt == 0 )
                            {
                                return;
                            }

                            if( !FormMessage.ShowMessage( MoskitoException.ErrorCode.CommunicationError, exception ) )
                            {
                                return;
                            }

                            iRetry = iAttempt--;
                        }

                        // Once no runs are left, the exception goes to Download unless an abort is
                        // in progress. In that case the while ends with iRetry at 0, and the next
                        // abort check returns.
                        if( iRetry <= 0 && !Interface.DownloadAborted )
                            throw exception;

                        log.AppendLine( Localization.Instance.GetText( Localization.Key.Downloader_Retry ) );
                    }
                }

                // After the firmware transfer, the device has to pass the USB check again before
                // later steps run.
                if( step.GetType() == typeof( MoskitoApplicationDownloader ) )
                {
                    //After the Actual download, ensure the device is still available
                    //before running other steps. Otherwise throw an exception.
                    if( !MoskitoComm.CheckUsbDevice() )
                    {
                        throw new MoskitoException( MoskitoException.ErrorCode.UsbDeviceCheckFailed );
                    }
                }
            }

            if( Interface.DownloadAborted )
            {
                return;
            }

            // Both flags are set only after every step has run without an abort.
            _successChanged = true;
            _success = true;
        }

        /// <summary>
        /// Example: two steps with weights 10 and 30 and progress 5 and 15 give 100 * 20 / 40 = 50.
        /// A total weight of zero returns 0 to avoid dividing by zero. The result is clamped to 0
        /// to 100 and truncated, so 99.9 reports 99.
        /// </summary>
        public int GetCurrentProgress()
        {
            float totalWeight = 0.0F;
            foreach( DownloadStep step in steps )
            {
                totalWeight += step.WeightedProgressStepCount;
            }

            if( totalWeight == 0 )
            {
                return 0;
            }

            float steppedProgress = 0.0F;
            foreach( DownloadStep step in steps )
            {
                steppedProgress += step.WeightedProgressStep;
            }

            return (int)System.Math.Truncate( System.Math.Max( 0.0F, System.Math.Min( 100.0F, ( 100.0F * steppedProgress / totalWeight ) ) ) );
        }
    }
}
