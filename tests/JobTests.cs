/*
 * Each test starts the library against a fresh local collector and checks, through the collector's
 * recorded pings, posts and entries, what the public Insights calls send. Start comes first, then
 * the calls, then WaitFor polls the collector until the expected entries arrive. A short sleep
 * after WaitFor gives stray extra entries time to arrive before a count is asserted. The last test
 * skips Start and checks that calls made before initialisation throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xamarin;
using Xamarin.InsightsCore;
using Xamarin.InsightsCore.States;
using Xunit;

public class JobTests : InsightsTest
{
	[Fact]
	public void InitializeSendsTheStartedTrack()
	{
		Start();
		WaitFor(() => Collector.Tracks("X-App-State", "Started").Any());
		// Journal names follow the pattern prefix-timestamp-key-unique, and the "N" format key has
		// no dashes, so index 2 of the split is the key.
		Assert.Equal(ApiKey, Device.Core.WebApi.Journal.JournalName.Split('-')[2]);
	}

	[Fact]
	public void IdentifySendsAnIdentityOnceForTheSameTraits()
	{
		Start();
		Insights.Identify("user-1", new Dictionary<string, string> { { Insights.Traits.Email, "a@example.org" } });
		// The repeat of the same email trait must not produce a third identity, which the count of
		// 2 below checks.
		Insights.Identify("user-1", Insights.Traits.Email, "a@example.org");
		Insights.Identify("user-1", Insights.Traits.Name, "A");
		WaitFor(() => Collector.Entries("identity").Count >= 2 && Collector.Posts > 0);
		Thread.Sleep(500);
		var identities = Collector.Entries("identity");
		Assert.Equal(2, identities.Count);
		Assert.All(identities, i => Assert.Equal("user-1", (string)i["identifier"]));
		// Posted keys arrive with a lowercase first letter, so the Email trait is read as "email"
		// and, further down, "Page" as "page".
		Assert.Equal("a@example.org", (string)identities.Single(i => i["traits"]["email"] != null)["traits"]["email"]);
		Assert.Equal("A", (string)identities.Single(i => i["traits"]["name"] != null)["traits"]["name"]);
	}

	[Fact]
	public void TrackSendsItsTable()
	{
		Start();
		Insights.Track("Opened settings", new Dictionary<string, string> { { "Page", "General" } });
		WaitFor(() => Collector.Tracks("Opened settings").Any());
		var track = Collector.Tracks("Opened settings").Single();
		Assert.Equal("General", (string)track["properties"]["page"]);
		Assert.Equal("1.0", (string)track["appVersion"]);
	}

	[Fact]
	public void TrackTimeSendsTheDurationAndStopsOnce()
	{
		Start();
		var handle = Insights.TrackTime("Loaded", new Dictionary<string, string> { { "Source", "disk" } });
		Thread.Sleep(100);
		handle.Stop();
		// A handle fires once; a second Stop throws TrackAlreadyFired.
		Assert.Throws<TrackAlreadyFired>(() => handle.Stop());
		// Disposing a handle that was already stopped must not throw, and its track must still
		// arrive.
		using (var scoped = Insights.TrackTime("Scoped"))
			scoped.Stop();
		WaitFor(() => Collector.Tracks("Loaded").Any());
		var properties = Collector.Tracks("Loaded").Single()["properties"];
		Assert.Equal("disk", (string)properties["source"]);
		// The duration is in milliseconds: at least the 100 ms slept, with a wide upper bound for
		// slow machines.
		Assert.InRange(int.Parse((string)properties["x-Xamarin-Duration"]), 100, 10000);
		WaitFor(() => Collector.Tracks("Scoped").Any());
	}

	[Fact]
	public void ReportSendsACrashWithTheExceptionAndIgnoresNull()
	{
		Start();
		// Null must neither throw nor produce a crash entry; Single below checks that only the
		// real report arrived.
		Insights.Report(null);
		Insights.Report(new InvalidOperationException("handled"), "Step", "2", ReportSeverity.Error);
		WaitFor(() => Collector.Entries("crash").Any());
		Thread.Sleep(500);
		var crash = Collector.Entries("crash").Single();
		Assert.Equal("X-Handled-Exception", (string)crash["source"]);
		Assert.Equal("error", (string)crash["rawStackTrace"]["warningLevel"]);
		Assert.Equal("handled", (string)crash["rawStackTrace"]["baseException"]["message"]);
		Assert.Equal("2", (string)crash["rawStackTrace"]["baseException"]["data"]["step"]);
		Assert.Equal("InvalidOperationException", (string)crash["rawStackTrace"]["gatheredData"]["x-Xamarin-StackTrace"]["type"]);
	}

	[Fact]
	public void IsSuspendedSendsBackgroundAndResumed()
	{
		Start();
		Insights.IsSuspended = true;
		Assert.True(Insights.IsSuspended);
		// A repeated true is not a new state change, so only one Background track is expected.
		Insights.IsSuspended = true;
		Insights.IsSuspended = false;
		WaitFor(() => Collector.Tracks("X-App-State", "Resumed").Any());
		Assert.Single(Collector.Tracks("X-App-State", "Background"));
	}

	[Fact]
	public void TerminateSavesTheTerminatedTrackAndTheJournalGoesAfterThePost()
	{
		Start();
		Insights.Terminate();
		// Terminate writes the journal to disk before returning, because the file is read at once;
		// it is deleted only after the post succeeds.
		var saved = JournalFiles().Single();
		Assert.Contains(IOWriter.ReadBlobImage(saved), blob => blob.DataString.Contains("\"Terminated\""));
		WaitFor(() => Collector.Tracks("X-App-State", "Terminated").Any());
		WaitFor(() => JournalFiles().Length == 0);
	}

	[Fact]
	public void DisableCollectionCollectsNothing()
	{
		Start();
		Insights.DisableCollection = true;
		Insights.Track("Hidden");
		Insights.DisableCollection = false;
		Insights.Track("Shown");
		WaitFor(() => Collector.Tracks("Shown").Any());
		Assert.Empty(Collector.Tracks("Hidden"));
	}

	[Fact]
	public void DisableDataTransmissionSendsNothing()
	{
		Start();
		Insights.DisableDataTransmission = true;
		Insights.Track("Kept");
		// After 8 seconds, neither a ping nor a post may have happened, so disabling transmission
		// stops pinging too.
		Thread.Sleep(8000);
		Assert.Equal(0, Collector.Pings);
		Assert.Equal(0, Collector.Posts);
	}

	[Fact]
	public void TheDisableSwitchesHoldWhenSetBeforeInitialize()
	{
		Insights.DisableDataTransmission = true;
		Insights.DisableCollection = true;
		Start();
		Insights.Track("Hidden");
		Insights.DisableCollection = false;
		Insights.Track("Kept");
		Thread.Sleep(8000);
		Assert.Equal(0, Collector.Pings);
		// The journal holds only "Kept": even the Started track from Initialize was dropped while
		// collection was disabled.
		Assert.Equal(new[] { "Kept" }, Device.Core.WebApi.Journal.Select(blob => (string)Newtonsoft.Json.Linq.JObject.Parse(blob.DataString)["trackId"]));
	}

	[Fact]
	public void DisableCollectionTypesLeavesOutOnlyThatTypesFields()
	{
		// This is set before Start, so the very first device entry already leaves out locale while
		// the other fields stay.
		Insights.DisableCollectionTypes = Insights.CollectionTypes.Locale;
		Start();
		WaitFor(() => Collector.Entries("device").Any());
		var data = Collector.Entries("device").First()["deviceInfoData"];
		Assert.Null(data["locale"]);
		Assert.NotNull(data["cpuCount"]);
		Assert.NotNull(data["oS"]);
		Assert.NotNull(Collector.Entries("device").First()["timestamp"]);
		Assert.Single(Collector.Tracks("X-App-State", "Started"));
	}

	[Fact]
	public void ForceDataTransmissionSendsOnALimitedNetwork()
	{
		Start();
		var network = Device.Core.WebApi.networkAvailability;
		// A Limited network with a recent communication time is inactive (see
		// ALimitedNetworkSendsOncePer24Hours); ForceDataTransmission must still get the Started
		// track out.
		network.NetworkState = FuzzyNetworkState.Limited;
		network.LastCommunicationTime = Utilities.GetUnixTimestamp();
		Insights.ForceDataTransmission = true;
		WaitFor(() => Collector.Tracks("X-App-State", "Started").Any());
	}

	[Fact]
	public void DeviceInfoIsSentAndSentAgainWhenTheCollectorAsks()
	{
		Collector.RequestDeviceInfo = true;
		Start();
		// Every pong now asks for device info, so a second device entry must follow the first.
		WaitFor(() => Collector.Entries("device").Count >= 2);
		var data = Collector.Entries("device").First()["deviceInfoData"];
		Assert.Equal(Environment.ProcessorCount, (int)data["cpuCount"]);
		Assert.NotNull(data["locale"]);
	}

	/// <summary>
	/// Stands in for the platform's unhandled-exception source; Raise invokes the event directly on
	/// the caller's thread.
	/// </summary>
	class Emitter : IMockUnhandledExceptionEventEmitter
	{
		public event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;

		public void Raise(Exception e)
		{
			UnhandledException(this, new PortableUnhandledExceptionEventArgs(e));
		}
	}

	[Fact]
	public void AnUnhandledExceptionSendsCrashedAndTheCrash()
	{
		Start();
		var emitter = new Emitter();
		// This comes after Start, so the library is initialised when the emitter is injected and
		// Raise reaches its handler.
		Device.PlatformServices.InjectMockEventEmitter(emitter);
		emitter.Raise(new ApplicationException("boom"));
		WaitFor(() => Collector.Tracks("X-App-State", "Crashed").Any() && Collector.Entries("crash").Any());
		var crash = Collector.Entries("crash").Single();
		Assert.Equal("X-Unhandled-Exception", (string)crash["source"]);
		Assert.Equal("boom", (string)crash["rawStackTrace"]["baseException"]["message"]);
	}

	[Fact]
	public void UseBeforeInitializeThrows()
	{
		// No Start here, and the base constructor cleared the static core, so the library is
		// uninitialised.
		Assert.Throws<InsightsIsNotInitialized>(() => Insights.Track("Too early"));
	}
}
