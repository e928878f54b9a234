using System;
using System.Threading;

namespace Nucleus_Library
{
	/// <summary>
	/// ProgressItem represents one process that progresses concurrently with others.
	/// The progress ratio is calculated by increasing progresses divided by max progresses.
	/// Note that the ratio is cut off when the incremented value exceeds the given max value.
	/// </summary>
	public class ProgressItem
	{
		/// <summary>
		/// Arguments
		///     mutex:      mutex object to insure thread-safety of the procedures
		/// </summary>
		public ProgressItem(Mutex mutex, float weight)
		{
			_mutex = mutex;
			_progress = 0;
			_maxProgress = 0;
			enabled = false;
			_weight = weight;
		}

		private Mutex _mutex;
		public Mutex Mutex
		{
			get
			{
				return _mutex;
			}
			set
			{
				_mutex = value;
			}
		}
		private int _progress;
		public int Progress
		{
			get
			{
				return _progress;
			}
		}
		public void IncProgress()
		{
			IncProgress(1);
		}
		public void IncProgress(int val)
		{
			_mutex.WaitOne();
			_progress += val;
			_mutex.ReleaseMutex();
		}
		private int _maxProgress;
		/// <summary>
		/// The max progress is needed to calculate the progress ratio.
		/// Note that the ratio is cut off when the incremented value exceeds the given max value.
		/// </summary>
		public int MaxProgress
		{
			get
			{
				return _maxProgress;
			}
			set
			{
				_maxProgress = value;
			}
		}
		public float GetProgressRatio()
		{
			// The ratio is clamped to the range 0 to 1. When MaxProgress is 0, 0/0 gives NaN, which
			// counts as 0. A positive progress over 0 gives infinity, which is clamped to 1.
			float ratio = Convert.ToSingle(_progress) / Convert.ToSingle(_maxProgress);
			return float.IsNaN(ratio) ? 0.0f : Math.Max(0.0f, Math.Min(1.0f, ratio));
		}
		private float _weight;
		public float Weight
		{
			get
			{
				return _weight;
			}
			set
			{
				_weight = value;
			}
		}

		private bool enabled;
		public bool Enabled
		{
			get
			{
				return enabled;
			}
			set
			{
				enabled = value;
			}
		}
	}
}
