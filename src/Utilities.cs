/*
 * Time helpers: Unix timestamps in whole seconds, timer-based delays and a blocking sleep. Each
 * Delay completes a TaskCompletionSource from a one-shot Timer, which a static set references
 * until the timer's callback removes it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.InsightsCore
{
	static class Utilities
	{
		readonly static HashSet<object> TimersHashSet = new HashSet<object>();

		public static int GetUnixTimestamp()
		{
			// The cast drops fractional seconds, so 1.9 seconds after the epoch gives 1.
			return (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
		}

		public static int GetUnixTimestamp(DateTime forTime)
		{
			// ToUniversalTime treats a DateTime of Unspecified kind as local time.
			return (int)forTime.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
		}

		public static Task Delay(int milliseconds)
		{
			var tcs = new TaskCompletionSource<object>();

			Timer timer = null;
			timer = new Timer(state =>
			{
				tcs.SetResult(null);
				lock (TimersHashSet)
					TimersHashSet.Remove(timer);
			});
			lock (TimersHashSet)
				TimersHashSet.Add(timer);
			timer.Change(milliseconds, Timeout.Infinite);

			return tcs.Task;
		}

		public static Task Delay(int milliseconds, CancellationToken cancellationToken)
		{
			var tcs = new TaskCompletionSource<object>();
			// When cancellation comes first, the task is cancelled, and the timer's later
			// TrySetResult has no effect. The Try forms keep either order from throwing.
			cancellationToken.Register(() => tcs.TrySetCanceled());

			Timer timer = null;
			timer = new Timer(state =>
			{
				if (!cancellationToken.IsCancellationRequested)
					tcs.TrySetResult(null);
				lock (TimersHashSet)
					TimersHashSet.Remove(timer);
			});
			lock (TimersHashSet)
				TimersHashSet.Add(timer);
			timer.Change(milliseconds, Timeout.Infinite);

			return tcs.Task;
		}

		public static void Sleep(int milliseconds)
		{
			using (var mre = new ManualResetEvent(false))
			{
				// The event is never set, so this always waits the full timeout.
				mre.WaitOne(milliseconds);
			}
		}
	}
}
