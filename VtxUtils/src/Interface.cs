using System.Threading;

namespace VtxUtils
{
    /// <summary>
    /// State shared by the user interface and the download threads.
    /// </summary>
    public static class Interface
    {
        private static volatile bool _downloadAborted;

        /// <summary>
        /// Set by the user interface to ask a running download to stop.
        /// </summary>
        public static bool DownloadAborted
        {
            get { return _downloadAborted; }
            set { _downloadAborted = value; }
        }

        /// <summary>
        /// Sleeps for the given time, returning early once the download is aborted.
        /// </summary>
        public static void Sleep(int milliseconds)
        {
            AlarmClock alarm = AlarmClock.WillRingIn(milliseconds).Milliseconds.And.RingsWhenDownloadAborted;
            while (!alarm.Rang())
            {
                Thread.Sleep(System.Math.Min(10, System.Math.Max(1, milliseconds)));
            }
        }
    }
}
