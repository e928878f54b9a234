using System.Diagnostics;
using System.Threading;

namespace VtxUtils
{
    /// <summary>
    /// A timeout that is polled: AlarmClock.WillRingIn(5).Seconds.And.RingsWhenDownloadAborted,
    /// then Rang() until it is true. Without a unit the count is in milliseconds.
    /// </summary>
    public class AlarmClock
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private readonly long _count;
        private long _unitMilliseconds = 1;
        private bool _ringsWhenDownloadAborted;

        private AlarmClock(long count)
        {
            _count = count;
        }

        public static AlarmClock WillRingIn(long count)
        {
            return new AlarmClock(count);
        }

        public AlarmClock Second
        {
            get { _unitMilliseconds = 1000; return this; }
        }

        public AlarmClock Seconds
        {
            get { return Second; }
        }

        public AlarmClock Milliseconds
        {
            get { _unitMilliseconds = 1; return this; }
        }

        public AlarmClock And
        {
            get { return this; }
        }

        public AlarmClock RingsWhenDownloadAborted
        {
            get { _ringsWhenDownloadAborted = true; return this; }
        }

        public bool Rang()
        {
            if (_ringsWhenDownloadAborted && Interface.DownloadAborted)
            {
                return true;
            }
            return _watch.ElapsedMilliseconds >= _count * _unitMilliseconds;
        }

        /// <summary>
        /// Waits the given time, whatever the abort state.
        /// </summary>
        public static void Wait(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }
    }
}
