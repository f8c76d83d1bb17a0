using System.Diagnostics;

namespace Xamarin.InsightsCore
{
	/// <summary>
	/// Platform stop watch, implements an IStopwatch that uses the underlying System.Diagnostics.Stopwatch.
	/// </summary>
	internal class PlatformStopWatch : IStopwatch
	{
		/// <summary>
		/// The stopwatch.
		/// </summary>
		private readonly Stopwatch stopwatch;

		public PlatformStopWatch()
		{
			this.stopwatch = new Stopwatch();
		}

		public void Start()
		{
			this.stopwatch.Start();
		}

		public void Stop()
		{
			this.stopwatch.Stop();
		}

		public void Restart()
		{
			this.stopwatch.Restart();
		}

		public long ElapsedMilliseconds
		{
			get { return this.stopwatch.ElapsedMilliseconds; }
		}
	}
}
