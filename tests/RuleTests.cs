using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xamarin.InsightsCore;
using Xamarin.InsightsCore.States;
using Xunit;

public class RuleTests : InsightsTest
{
	void UseCacheDir()
	{
		Device.PlatformServices = new PlatformServices("1.0", "tests", CacheDir);
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void AJournalIsWrittenGzipOrPlainAndReadBack(bool compressed)
	{
		UseCacheDir();
		var check = typeof(CompressionHandler);
		check.GetField("checkPerformed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
		check.GetField("cachedCheckResult", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, compressed);
		try
		{
			var journal = new Journal(ApiKey);
			journal.Enqueue(new ApiBlob("track", 3, "{\"a\": \"line\\nbreak \\\"quoted\\\"\"}"));
			journal.WriteToDisk();
			var bytes = File.ReadAllBytes(Path.Combine(CacheDir, journal.JournalName));
			Assert.Equal(compressed ? (byte)0x1f : (byte)'[', bytes[0]);
			var read = Journal.FromFilename(journal.JournalName).Single();
			Assert.Equal("track", read.Endpoint);
			Assert.Equal("{\"a\": \"line\\nbreak \\\"quoted\\\"\"}", read.DataString);
		}
		finally
		{
			check.GetField("cachedCheckResult", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
		}
	}

	[Fact]
	public void AJournalRotatesPastItsSize()
	{
		UseCacheDir();
		Collector.Pong = false;
		var api = new WebApi(ApiKey, Collector.Host);
		api.LazyPost("track", 3, new string('x', 262144));
		var first = api.Journal.JournalName;
		Thread.Sleep(1100);
		api.LazyPost("track", 3, "small");
		Assert.NotEqual(first, api.Journal.JournalName);
		Assert.Equal("small", api.Journal.Single().DataString);
		Assert.Equal(262144, IOWriter.ReadBlobImage(first).Single().DataString.Length);
	}

	[Fact]
	public void TheOldestJournalIsTheSmallestTimestampForTheKey()
	{
		UseCacheDir();
		var oldest = JournalManager.GetOldestJournalFilename(new[]
		{
			"XamarinInsightsJournalv2-1500-key-a.json.gz",
			"XamarinInsightsJournalv2-900-other-b.json.gz",
			"XamarinInsightsJournalv2-1200-key-c.json.gz",
			"notes.txt",
		}, "key");
		Assert.Equal(1200, oldest.Timestamp);
		Assert.Equal("c", oldest.UniqueKey);
		Assert.Null(JournalManager.GetOldestJournalFilename(new[] { "notes.txt" }, "key"));
	}

	[Fact]
	public void OldJournalsAreFoundSentAndDeleted()
	{
		UseCacheDir();
		var old = new Journal(ApiKey, "XamarinInsightsJournalv2-{0}-{1}-{2}.json.gz", Utilities.GetUnixTimestamp() - 100, "old",
			new[] { new ApiBlob("track", 3, "{\"trackId\": \"From an old run\"}") });
		old.WriteToDisk();
		Start();
		WaitFor(() => Collector.Tracks("From an old run").Any() && Collector.Tracks("X-App-State", "Started").Any());
		WaitFor(() => !File.Exists(Path.Combine(CacheDir, old.JournalName)));
	}

	[Fact]
	public void ALimitedNetworkSendsOncePer24Hours()
	{
		UseCacheDir();
		var network = new NetworkAvailability(null) { NetworkState = FuzzyNetworkState.Limited };
		network.LastCommunicationTime = Utilities.GetUnixTimestamp() - 60;
		Assert.False(network.IsActive);
		network.LastCommunicationTime = Utilities.GetUnixTimestamp() - 60 * 60 * 24 - 1;
		Assert.True(network.IsActive);
	}

	[Fact]
	public void AFailedPingPostsNothingAndKeepsTheJournal()
	{
		Collector.Pong = false;
		Start();
		WaitFor(() => Collector.Pings > 0);
		Thread.Sleep(500);
		Assert.Equal(0, Collector.Posts);
		Assert.NotEmpty(Device.Core.WebApi.Journal);
		Device.Core.WebApi.SaveBlocking();
		Thread.Sleep(6000);
		Assert.Single(JournalFiles());
	}
}
