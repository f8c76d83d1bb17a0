// An app's part: initialise the library, use each call once, and wait for the library's own timers
// so that the collector (stubs/Collector, or the address in INSIGHTS_API_HOST) receives every blob.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xamarin;

static class Program
{
	static void Main()
	{
		if (Environment.GetEnvironmentVariable("INSIGHTS_API_HOST") == null)
			Environment.SetEnvironmentVariable("INSIGHTS_API_HOST", "http://localhost:5123/api");
		var cacheDir = Path.Combine(Path.GetTempPath(), "insights-example");

		Insights.Initialize("examplekey", "1.0", "example.app", cacheDir);

		Insights.Identify("user-1", new Dictionary<string, string> { { Insights.Traits.Email, "user@example.org" } });
		Insights.Identify("user-1", Insights.Traits.Name, "Example User");
		Insights.Identify("user-1", Insights.Traits.Name, "Example User"); // the same identity is not sent again

		Insights.Track("Opened settings", new Dictionary<string, string> { { "Page", "General" } });

		var handle = Insights.TrackTime("Loaded data");
		handle.Start();
		Thread.Sleep(200);
		handle.Stop();

		Insights.Report(new InvalidOperationException("handled"), ReportSeverity.Error);
		Insights.Report(new ArgumentException("with extra data"), new Dictionary<string, string> { { "Step", "2" } });
		Insights.Report(new FormatException("with a key"), "Input", "abc");
		Insights.Report(null); // ignored

		Insights.IsSuspended = true;
		Insights.IsSuspended = false;

		Insights.DisableCollectionTypes = Insights.CollectionTypes.Locale;
		Insights.ForceDataTransmission = true;

		Console.WriteLine("waiting for the device info and the first post...");
		Thread.Sleep(15000);

		Insights.Terminate();
		Console.WriteLine("terminated; waiting for the last post...");
		Thread.Sleep(8000);
	}
}
