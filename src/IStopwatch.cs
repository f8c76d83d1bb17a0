namespace Xamarin.InsightsCore
{
	/// <summary>
	/// IStopwatch interface that has the main Stopwatch methods needed by Xamarin.Insights loader.
	/// </summary>
	internal interface IStopwatch
	{
		/// <summary>
		/// Start this instance.
		/// </summary>
		void Start();

		/// <summary>
		/// Stop this instance.
		/// </summary>
		void Stop();

		/// <summary>
		/// Restart this instance.
		/// </summary>
		void Restart();
		
		/// <summary>
		/// Gets the elapsed milliseconds.
		/// </summary>
		/// <value>The elapsed milliseconds.</value>
		long ElapsedMilliseconds { get; }
	}
}
