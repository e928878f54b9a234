/*
 * Singleton tracking the progress of four download parts as weighted ProgressItems, indexed by
 * their Type value. Overall progress is the weighted average of the enabled items only, so parts
 * that are never enabled do not hold the total below 100. Reset rebuilds the items with weights
 * 35, 35, 25 and 5 and enables only Info, with a maximum of 3; the other parts count once Enable
 * is called for them. Every item receives the same Mutex.
 */
namespace Nucleus_Library
{
    using System;
    using System.Threading;

    /// <summary>
    /// This class is a singleton. It's for internal usage within libraries as it's communication and
    /// bookkeeping structure to user interface (NlibPresentation).
    /// </summary>
    public class Progress
    {
        /// <summary>
        /// The numeric values are array indices, so their order must match the item order in Reset.
        /// </summary>
        public enum Type
        {
            Mc = 0,
            Dsp,
            Param,
            Info
        }

        private Mutex _mutex = null;
        private ProgressItem[] _items = null;
        private static readonly Progress _instance = new Progress();

        private Progress()
        {
            this._mutex = new Mutex();
            this.Reset();
        }

        private ProgressItem Item(Type type)
        {
            return _items[(int)type];
        }

        private float SumOfAllWeights()
        {
            float retVal = 0;

            foreach (var i in this._items)
            {
                retVal += i.Weight;
            }

            return retVal;
        }

        private float SumOfEnabledWeights()
        {
            float retVal = 0;

            foreach (var i in this._items)
            {
                if (i.Enabled)
                {
                    retVal += i.Weight;
                }
            }

            return retVal;
        }

        private int EnabledItemCount()
        {
            int retVal = 0;

            foreach (var i in this._items)
            {
                if (i.Enabled)
                {
                    retVal++;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Get progress in interval 0-100 [%].
        /// </summary>
        /// <returns>Current progress in interval 0-100 [%].</returns>
        public int GetCurrentProgress()
        {
            // Example: Mc enabled and half done, Info enabled and complete, others disabled. The
            // enabled weights sum to 40, so sum = 0.5*35/40 + 1*5/40 = 0.5625, which gives 56.
            float sum = 0;
            float sumOfAll = Instance.SumOfAllWeights();
            float sumOfEnabled = Instance.SumOfEnabledWeights();
            int count = Instance.EnabledItemCount();

            foreach (var i in Instance._items)
            {
                if (i.Enabled)   // count only enabled ones
                {
                    var prog = i.GetProgressRatio(); // 0.0 -> 1.0
                    sum += prog * i.Weight / sumOfEnabled;
                }
            }

            // Clamped to 0..100, then truncated.
            return (int)Math.Truncate(Math.Max(0, Math.Min(100, 100 * sum)));
        }

        public int GetCurrentProgress(Type type)
        {
            // Truncated by the int cast but not clamped.
            return (int)(100 * this.Item(type).GetProgressRatio());
        }

        public void IncProgress(Type type)
        {
            this.Item(type).IncProgress();
        }

        public void IncProgress(Type type, int value)
        {
            this.Item(type).IncProgress(value);
        }

        public void Enable(Type type, int maxProgress)
        {
            this.Item(type).Enabled = true;
            this.Item(type).MaxProgress = maxProgress;
        }

        /// <summary>
        /// Locks the shared mutex around the read and the write, so concurrent increments are not
        /// lost.
        /// </summary>
        public void IncMaxProgress(Type type, int addMaxProgress)
        {
            this._mutex.WaitOne();
            this.Item(type).MaxProgress = this.Item(type).MaxProgress + addMaxProgress;
            this._mutex.ReleaseMutex();
        }

        public void Reset()
        {
            // Replaces the whole array, so enabled flags and maximums from a previous run are
            // dropped. DownloadThrowing calls this at the start of each run.
            this._items = new ProgressItem[]
                {
                    new ProgressItem(this._mutex, 35), // Mc
                    new ProgressItem(this._mutex, 35), // Dsp
                    new ProgressItem(this._mutex, 25), // Param
                    new ProgressItem(this._mutex, 5)   // Info
                };

            this._items[(int)Type.Info].Enabled = true;
            // Info is the only part enabled by default.
            this._items[(int)Type.Info].MaxProgress = 3;
        }
      
        public static Progress Instance
        {
            get
            {
                return _instance;
            }
        }
    }
}
