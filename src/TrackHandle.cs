/*
 * Times a tracked operation and passes its data table to a listener when it ends. Construction
 * starts the stopwatch. Stop records the elapsed milliseconds, marks the handle finished and
 * raises the event; after that, Start and Stop throw TrackAlreadyFired. Dispose stops only an
 * unfinished handle, so a using block ends timing once.
 */
using System;
using System.Collections.Generic;

namespace Xamarin.InsightsCore
{
	class TrackAlreadyFired : Exception { }

	class TrackHandleReadyEventArgs : EventArgs
	{
		public readonly string Uid;
		public readonly IDictionary<string, string> Table;

		public TrackHandleReadyEventArgs(string uid, IDictionary<string, string> table)
		{
			this.Uid = uid;
			this.Table = table;
		}
	}

	class TrackHandle : ITrackHandle
	{
		readonly IDictionary<string, string> dataStore;
		readonly TrackHandleReadyEvent finishedEvent;
		readonly string identifier;
		readonly IStopwatch timer;
		bool finished;

		public TrackHandle(string identifier, IDictionary<string, string> dataStore = null, TrackHandleReadyEvent finishedEvent = null)
		{
			this.identifier = identifier;
			this.dataStore = dataStore ?? new Dictionary<string, string>();
			this.finishedEvent = finishedEvent;
			this.finished = false;
			this.timer = Device.PlatformServices.GetStopwatch();
			this.Start();
		}

		public void Start()
		{
			if (this.finished)
				throw new TrackAlreadyFired();

			timer.Restart();
		}

		public void Stop()
		{
			if (this.finished)
				throw new TrackAlreadyFired();

			timer.Stop();
			// Overwrites any value the caller stored under this key.
			dataStore["X-Xamarin-Duration"] = timer.ElapsedMilliseconds.ToString();

			this.finished = true;

			if (this.finishedEvent == null)
				return;

			try
			{
				var eventArgs = new TrackHandleReadyEventArgs(identifier, dataStore);
				// Exceptions from the listener are swallowed, so a failing subscriber does not
				// propagate out of Stop or Dispose.
				this.finishedEvent(this, eventArgs);
			}
			catch { }
		}

		public void Dispose()
		{
			if (!this.finished)
				Stop();
		}
	}
}
