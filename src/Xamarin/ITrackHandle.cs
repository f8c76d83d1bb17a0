using System;

namespace Xamarin
{
	public interface ITrackHandle : IDisposable
	{
		/// <summary>
		/// Start the handle.
		/// </summary>
		void Start();

		/// <summary>
		/// Stop the handle.
		/// </summary>
		void Stop();
	}
}
