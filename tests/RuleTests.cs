/*
 * These tests exercise the lower-level pieces directly: journal files (gzip or plain, rotation,
 * picking the oldest, resending leftovers, delayed writes), the serializer, FakeStream, the
 * limited-network rule and a failed ping. Tests that do not call Start first point
 * PlatformServices at the per-test cache dir with UseCacheDir. Tests that force compression
 * through reflection reset it in a finally block so that later tests run the real check again.
 */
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
		// Without Initialize, Journal and WebApi still need platform services to know where the
		// cache dir is.
		Device.PlatformServices = new PlatformServices("1.0", "tests", CacheDir);
	}

	// Sets CompressionHandler's cached check; null makes the next call check again.
	static void SetCompression(bool? compressed)
	{
		var check = typeof(CompressionHandler);
		// true gives checkPerformed=true and result=true; false gives true and false; null gives
		// false and false.
		check.GetField("checkPerformed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, compressed.HasValue);
		check.GetField("cachedCheckResult", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, compressed == true);
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void AJournalIsWrittenGzipOrPlainAndReadBack(bool compressed)
	{
		UseCacheDir();
		SetCompression(compressed);
		try
		{
			var journal = new Journal(ApiKey);
			journal.Enqueue(new ApiBlob("track", 3, "{\"a\": \"line\\nbreak \\\"quoted\\\"\"}"));
			journal.WriteToDisk();
			var bytes = File.ReadAllBytes(Path.Combine(CacheDir, journal.JournalName));
			// A gzip stream starts with the magic byte 0x1f, and a plain journal is a JSON array,
			// so it starts with '['.
			Assert.Equal(compressed ? (byte)0x1f : (byte)'[', bytes[0]);
			var read = Journal.FromFilename(journal.JournalName).Single();
			Assert.Equal("track", read.Endpoint);
			// Escaped newlines and quotes inside the data string must round-trip unchanged through
			// the file.
			Assert.Equal("{\"a\": \"line\\nbreak \\\"quoted\\\"\"}", read.DataString);
		}
		finally
		{
			SetCompression(null);
		}
	}

	[Fact]
	public void AJournalRotatesPastItsSize()
	{
		UseCacheDir();
		// With no pong, nothing is posted, so the journals stay local where the test can inspect
		// them.
		Collector.Pong = false;
		var api = new WebApi(ApiKey, Collector.Host);
		// 262144 characters push the journal past its size, so the next LazyPost must start a new
		// journal.
		api.LazyPost("track", 3, new string('x', 262144));
		var first = api.Journal.JournalName;
		// Journal names carry a seconds timestamp, so waiting over a second keeps the new name
		// distinct.
		Thread.Sleep(1100);
		api.LazyPost("track", 3, "small");
		Assert.NotEqual(first, api.Journal.JournalName);
		Assert.Equal("small", api.Journal.Single().DataString);
		// The rotated-out journal was written to disk intact.
		Assert.Equal(262144, IOWriter.ReadBlobImage(first).Single().DataString.Length);
	}

	[Fact]
	public void TheOldestJournalIsTheSmallestTimestampForTheKey()
	{
		UseCacheDir();
		// Only names that match the pattern and carry this key count: 1200 beats 1500, the 900
		// entry has another key, and notes.txt does not match.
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
		SetCompression(true);
		try
		{
			// This uses an explicit name pattern, a timestamp 100 seconds in the past and the
			// unique key "old", to look like a journal left behind by an earlier run.
			var old = new Journal(ApiKey, "XamarinInsightsJournalv2-{0}-{1}-{2}.json.gz", Utilities.GetUnixTimestamp() - 100, "old",
				new[] { new ApiBlob("track", 3, "{\"trackId\": \"From an old run\"}") });
			old.WriteToDisk();
			// The corrupt file is older still, so it is picked first; it must be deleted even
			// though it cannot be gunzipped, and the old journal must still be sent.
			var corrupt = Path.Combine(CacheDir, "XamarinInsightsJournalv2-" + (old.Timestamp - 100) + "-" + ApiKey + "-corrupt.json.gz");
			File.WriteAllText(corrupt, "not gzip");
			Start();
			WaitFor(() => Collector.Tracks("From an old run").Any() && Collector.Tracks("X-App-State", "Started").Any());
			WaitFor(() => !File.Exists(Path.Combine(CacheDir, old.JournalName)) && !File.Exists(corrupt));
		}
		finally
		{
			SetCompression(null);
		}
	}

	[Fact]
	public void AJournalIsWrittenOnceQuietAndAClosedOneKeepsItsFile()
	{
		UseCacheDir();
		var journal = new Journal(ApiKey);
		journal.Enqueue(new ApiBlob("track", 3, "first"));
		var closed = new Journal(ApiKey, new[] { new ApiBlob("track", 3, "closed") });
		closed.Close();
		// Three quiet seconds pass between the two enqueues, yet the file must end up holding both
		// blobs in order.
		Thread.Sleep(3000);
		journal.Enqueue(new ApiBlob("track", 3, "second"));
		WaitFor(() => File.Exists(Path.Combine(CacheDir, journal.JournalName)));
		Assert.Equal(new[] { "first", "second" }, IOWriter.ReadBlobImage(journal.JournalName).Select(blob => blob.DataString));
		Assert.Equal("closed", IOWriter.ReadBlobImage(closed.JournalName).Single().DataString);

		var cancel = new CancellationTokenSource();
		var delay = Utilities.Delay(100, cancel.Token);
		cancel.Cancel();
		// ContinueWith is used because Wait on a canceled task would throw.
		Assert.True(delay.ContinueWith(task => { }).Wait(2000));
		Assert.True(delay.IsCanceled);
	}

	class Partly
	{
		public int A { get { return 1; } }
		/// <summary>
		/// Reading B throws, to check that serialisation skips it.
		/// </summary>
		public int B { get { throw new InvalidOperationException(); } }
		public int C { get { return 3; } }
	}

	[Fact]
	public void SerializingSkipsAFailingPropertyAndStaysJson()
	{
		var json = Newtonsoft.Json.Linq.JObject.Parse(TinyJson.Serialize(new Partly()));
		Assert.Equal(1, (int)json["a"]);
		Assert.Null(json["b"]);
		Assert.Equal(3, (int)json["c"]);
	}

	[Fact]
	public void AFakeStreamHandsOnWhatWasWritten()
	{
		var stream = new FakeStream();
		stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
		byte[] handed = null;
		// The handler is attached after the write but before Dispose, which hands over the
		// buffered bytes.
		stream.IsDisposing += (sender, args) => handed = args.ReadBuffer;
		stream.Dispose();
		Assert.Equal(new byte[] { 1, 2, 3 }, handed);
	}

	[Fact]
	public void ALimitedNetworkSendsOncePer24Hours()
	{
		UseCacheDir();
		var network = new NetworkAvailability(null) { NetworkState = FuzzyNetworkState.Limited };
		// 60 seconds since the last communication is inside the 24-hour window, so the network is
		// inactive; 86401 seconds is past it, so it is active.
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
		// Nothing listens on port 1, so the ping yields no headers.
		Assert.Empty(new WebPoster40().TestPing("http://localhost:1/api"));
		WaitFor(() => Collector.Pings > 0);
		Thread.Sleep(500);
		Assert.Equal(0, Collector.Posts);
		Assert.NotEmpty(Device.Core.WebApi.Journal);
		// This forces the journal to disk; six seconds later the file must still be there, because
		// nothing was posted.
		Device.Core.WebApi.SaveBlocking();
		Thread.Sleep(6000);
		Assert.Single(JournalFiles());
	}
}
