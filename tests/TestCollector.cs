// Test helpers: a collector on localhost that records pings and the journal entries posted to it,
// and a base class that joins the library as an app does, each test with its own cache dir and key.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xamarin;
using Xamarin.InsightsCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Records what the library sends. Tests read Pings, Posts, Entries and Tracks, and set Pong and
/// RequestDeviceInfo to shape the answers it gives.
/// </summary>
public class TestCollector : IDisposable
{
	readonly HttpListener listener = new HttpListener();
	/// <summary>
	/// Each entry pairs an endpoint with its parsed dataString. The list is guarded by its own lock
	/// because Serve adds to it on another thread.
	/// </summary>
	readonly List<KeyValuePair<string, JObject>> entries = new List<KeyValuePair<string, JObject>>();
	public readonly string Host;
	public bool Pong = true;
	public bool RequestDeviceInfo;
	public int Pings, Posts;

	public TestCollector()
	{
		// Binding port 0 makes the OS pick a free port; the port is released again so that
		// HttpListener can take it.
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		Host = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/api";
		probe.Stop();
		listener.Prefixes.Add(Host + "/");
		listener.Start();
		Task.Factory.StartNew(Serve, TaskCreationOptions.LongRunning);
	}

	void Serve()
	{
		while (listener.IsListening)
		{
			HttpListenerContext context;
			// Closing the listener in Dispose makes GetContext throw, which ends the serving loop.
			try { context = listener.GetContext(); } catch (Exception) { return; }
			var request = context.Request;
			// Every request not for ping is treated as a journal post, whatever its method or
			// path.
			if (request.Url.AbsolutePath.EndsWith("/ping"))
			{
				Interlocked.Increment(ref Pings);
				if (Pong) context.Response.AddHeader("X-Pong", "1");
				if (RequestDeviceInfo) context.Response.AddHeader("X-Request-DeviceInfo", "1");
			}
			else
			{
				Stream body = request.InputStream;
				if (request.ContentType.Contains("gzip"))
					body = new GZipStream(body, CompressionMode.Decompress);
				var journal = JArray.Parse(new StreamReader(body).ReadToEnd());
				lock (entries)
				{
					Posts++;
					foreach (var entry in journal)
						entries.Add(new KeyValuePair<string, JObject>((string)entry["endpoint"], JObject.Parse((string)entry["dataString"])));
				}
			}
			context.Response.Close();
		}
	}

	public List<JObject> Entries(string endpoint)
	{
		lock (entries)
			return entries.Where(e => e.Key == endpoint).Select(e => e.Value).ToList();
	}

	public List<JObject> Tracks(string trackId, string status = null)
	{
		// A null status matches any track; otherwise properties.status must equal it, e.g.
		// "Started" for the X-App-State tracks.
		return Entries("track").Where(t => (string)t["trackId"] == trackId
			&& (status == null || (string)t["properties"]["status"] == status)).ToList();
	}

	public void Dispose()
	{
		listener.Close();
	}
}

public abstract class InsightsTest : IDisposable
{
	/// <summary>
	/// xUnit builds a new test-class instance per test, so each test gets its own collector, cache
	/// dir and key.
	/// </summary>
	protected readonly TestCollector Collector = new TestCollector();
	protected readonly string CacheDir = Path.Combine(Path.GetTempPath(), "insights-tests-" + Guid.NewGuid().ToString("N"));
	protected readonly string ApiKey = Guid.NewGuid().ToString("N");

	protected InsightsTest()
	{
		// Clearing the static core makes each test begin uninitialised; this works only because
		// parallel test runs are disabled.
		typeof(Device).GetField("core", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		// This is set before Start so that the library posts to this test's collector.
		Environment.SetEnvironmentVariable("INSIGHTS_API_HOST", Collector.Host);
	}

	protected void Start()
	{
		Insights.Initialize(ApiKey, "1.0", "tests", CacheDir);
	}

	protected string[] JournalFiles()
	{
		return Directory.GetFiles(CacheDir, "XamarinInsightsJournalv2-*-" + ApiKey + "-*");
	}

	/// <summary>
	/// Polls every 100 ms for up to 20 seconds, then asserts once so that a timeout fails the test.
	/// </summary>
	protected static void WaitFor(Func<bool> condition, int seconds = 20)
	{
		var deadline = DateTime.UtcNow.AddSeconds(seconds);
		while (!condition() && DateTime.UtcNow < deadline)
			Thread.Sleep(100);
		Assert.True(condition());
	}

	public void Dispose()
	{
		if (Device.Core.WebApi != null)
		{
			// This stops a still-running instance from sending into the next test's collector.
			Insights.DisableCollection = true;
			Insights.DisableDataTransmission = true;
		}
		// The disabled collection types are static and survive reinitialisation, so they are reset
		// here.
		Device.DisabledCollectionTypes = Insights.CollectionTypes.None;
		Collector.Dispose();
	}
}
