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
			return (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
		}

		public static int GetUnixTimestamp(DateTime forTime)
		{
			return (int)forTime.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
		}

		public static Task Delay(int milliseconds)
		{
			var tcs = new TaskCompletionSource<object>();

			Timer timer = null;
			timer = new Timer(foo =>
			{
				tcs.SetResult(null);
				TimersHashSet.Remove(timer);
			});
			TimersHashSet.Add(timer);
			timer.Change(milliseconds, Timeout.Infinite);

			return tcs.Task;
		}

		public static Task Delay(int milliseconds, CancellationToken cancellationToken)
		{
			var tcs = new TaskCompletionSource<object>();

			new Timer(foo =>
			{
				if (!cancellationToken.IsCancellationRequested)
					tcs.TrySetResult(null);
			}).Change(milliseconds, Timeout.Infinite);

			return tcs.Task;
		}

		public static void Sleep(int milliseconds)
		{
			var mre = new ManualResetEvent(false);
			var didWork = mre.WaitOne(milliseconds);
		}
	}
}
