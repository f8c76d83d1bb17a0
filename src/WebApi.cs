/*
 * Sends analytics records to a remote collector through an on-disk journal. Each Submit method
 * logs, builds a JSON payload and calls LazyPost. LazyPost queues a delayed send and blocks until
 * CachePost has enqueued the payload, rotating to a new journal when the current one grows too
 * large. Five seconds later AttemptCommunication tests the network, posts the whole journal
 * compressed, deletes it, replaces it and starts SendOldJournals to drain older journals on disk.
 * A failed post marks the network inactive, which halts further sends.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

using DeviceInfo = Xamarin.InsightsCore.Json.DeviceInfo;
using RawException = Xamarin.InsightsCore.Json.RawException;

namespace Xamarin.InsightsCore
{
	class JournalDidNotFlush : Exception
	{
		public JournalDidNotFlush(string message, Exception exception)
			: base(message, exception) { }
	}

	class WebApi
	{
		internal const string API_HOST = "https://collector.example/api";

		readonly string apiHost;
		readonly string apiKey;
		readonly IWebPoster clientPoster;

		/// <summary>
		/// myLock guards replacing Journal and enqueueing into it; blockingLock serializes
		/// disk-image writes.
		/// </summary>
		readonly object myLock = new object();
		readonly object blockingLock = new object();

		/// <summary>
		/// Each flag blocks re-entry: one pending delayed send, one old-journal worker and one
		/// flush of the current journal.
		/// </summary>
		bool communicationQueued;
		bool flushingOldJournals;
		bool isProcessing;
		public readonly NetworkAvailability networkAvailability;

		public Journal Journal;

		public WebApi(string apiKey, string apiHost = API_HOST)
			: this(apiKey, Device.PlatformServices.CreateWebPoster(), apiHost)
		{
		}

		public WebApi(string apiKey, IWebPoster clientPoster, string apiHost = API_HOST)
		{
			this.Journal = new Journal(apiKey);
			this.apiKey = apiKey;
			this.apiHost = apiHost;
			this.clientPoster = clientPoster;

			this.communicationQueued = false;
			this.flushingOldJournals = false;
			this.isProcessing = false;
			this.networkAvailability = new NetworkAvailability(clientPoster);
		}

		internal string BuildApi(string name, int revision)
		{
			// Example: name "track", key "k1" and revision 2 give "track?apikey=k1&apiRevision=2".
			return string.Format("{0}?apikey={1}&apiRevision={2}", name, this.apiKey, revision);
		}

		public void SubmitDeviceInfo(DeviceInfo deviceInfo)
		{
			Device.PlatformServices.LogDebug(deviceInfo.ToString());

			LazyPost(Resources.Api.Device, deviceInfo.ApiRevision, deviceInfo.ToString());
		}

		public void SubmitException(Exception exception, ReportSeverity warningLevel, string source = "")
		{
			Device.PlatformServices.LogDebug(exception.ToString());

			var rawException = RawException.GetRawException(exception, warningLevel);
			rawException.Source = source;
			LazyPost(Resources.Api.Crash, rawException.ApiRevision, rawException.ToString());
		}

		public void SubmitExceptionAndSave(Exception exception, ReportSeverity warningLevel, string source = "")
		{
			Device.PlatformServices.LogDebug(exception.ToString());

			var rawException = RawException.GetRawException(exception, warningLevel);
			rawException.Source = source;

			LazyPost(Resources.Api.Crash, rawException.ApiRevision, rawException.ToString());
			// LazyPost has already waited for the enqueue, so the crash record is in the journal
			// before it is written to disk.
			SaveBlocking();
		}

		public void SubmitCrashBlob(byte[] blob, string type)
		{
			var crashBlob = new Xamarin.InsightsCore.Json.CrashBlob(blob, type);
			LazyPost(Resources.Api.CrashBlob, crashBlob.ApiRevision, crashBlob.ToString());
		}

		public void SubmitIdentifyInformation(string uid, string key, string value)
		{
			SubmitIdentifyInformation(uid, new Dictionary<string, string>
			{
				{key, value}
			});
		}

		public void SubmitIdentifyInformation(string uid, IDictionary<string, string> data)
		{
			Device.PlatformServices.LogDebug(uid);

			var identity = new Xamarin.InsightsCore.Json.Identity(uid, data);
			LazyPost(Resources.Api.Identity, identity.ApiRevision, identity.ToString());
		}

		public void SubmitTrackInformation(string trackIdentifier, IDictionary<string, string> trackTable)
		{
			var track = new Xamarin.InsightsCore.Json.Track(trackIdentifier, trackTable);
			LazyPost(Resources.Api.Track, track.ApiRevision, track.ToString());
		}

		/// <summary>
		/// Attempts to save the journal into a disk image.
		/// </summary>
		public void SaveBlocking()
		{
			lock (blockingLock)
			{
				IOWriter.WriteDiskImage(Journal.JournalName, Journal.JsonRepresentation);
			}
		}

		/// <summary>
		/// Blocks the caller until the payload is journaled; the returned task is already complete.
		/// </summary>
		public Task LazyPost(string endpoint, int apiRevision, string payload)
		{
			QueueCommunication();
			var cached = CachePost(endpoint, apiRevision, payload);
			cached.Wait();
			return cached;
		}

		public void QueueCommunication()
		{
			// Does nothing while a send is pending or the network is marked inactive, and records
			// wait in the journal until then.
			if (communicationQueued || !networkAvailability.IsActive) return;
			communicationQueued = true;

			// The continuation runs after five seconds. Any exception clears isProcessing so later
			// attempts are not blocked.
			Utilities.Delay(5 * 1000)
				.ContinueWith(task =>
				{
					try
					{
						AttemptCommunication();
					}
					catch (Exception)
					{
						isProcessing = false;
					}

					communicationQueued = false;

					// Schedule another queue if we ended up with more in the journal and our 
					// network still thinks its up. This can happen if a record gets added after
					// the journal is sent, but before it is deleted.
					if (Journal.Count > 0 && networkAvailability.IsActive)
					{
						QueueCommunication();
					}
				});
		}

		void SendOldJournals()
		{
			if (flushingOldJournals) return;
			flushingOldJournals = true;

			Task.Factory.StartNew(() =>
			{
				try
				{
					var journal = JournalManager.GetOldestJournal(apiKey);
					// Stops at the current journal, matched by timestamp, so a journal still being
					// written is never sent here.
					while (networkAvailability.IsActive && journal != null && journal.Timestamp != Journal.Timestamp)
					{
						Device.PlatformServices.LogDebug("Found old journal: " + journal.JournalName);

						if (journal.Count > 0)
						{
							try
							{
								FlushJournal(journal);
							}
							catch (JournalDidNotFlush ex)
							{
								Device.PlatformServices.LogDebug("Journal did not flush: " + ex.Message);
								break;
							}
						}

						// Empty journals are deleted without being posted. A failed flush leaves
						// its journal on disk, because the break skips this deletion.
						JournalManager.DeleteJournal(journal.JournalName);
						journal = JournalManager.GetOldestJournal(apiKey);
					}
				}
				catch (Exception exc)
				{
					Device.PlatformServices.LogDebug("Old journal flushing failed");
					Device.PlatformServices.LogDebug(TinyJson.Serialize(exc));
				}

				flushingOldJournals = false;
			});
		}

		internal void AttemptCommunication()
		{
			if (isProcessing || !networkAvailability.IsActive) return;
			isProcessing = true;

			// An unreachable host leaves the journal untouched for a later attempt.
			if (networkAvailability.TestCommunication(apiHost) == false)
			{
				isProcessing = false;
				return;
			}

			// Keeps a reference, so the journal that was posted is the one deleted even if
			// CachePost replaces Journal in the meantime.
			var flushed = Journal;
			try
			{
				FlushJournal(flushed);
			}
			catch (JournalDidNotFlush e)
			{
				Device.PlatformServices.LogDebug("Journal did not flush: " + e.Message);
				isProcessing = false;
				return;
			}

			lock (myLock)
			{
				// Deletion and replacement happen under myLock, the same lock CachePost holds
				// while enqueueing.
				JournalManager.DeleteJournal(flushed.JournalName);

				// We flushed, but we want a new journal
				Journal = new Journal(apiKey, Journal);
			}

			// Anything leftover can go for another run
			SendOldJournals();

			isProcessing = false;
		}

		internal void FlushJournal(Journal journal)
		{
			try
			{
				// Captured before posting, so only records that were sent get dequeued.
				var journalCount = journal.Count;

				WebPostEntireJournal(journal);
				networkAvailability.LastCommunicationTime = Utilities.GetUnixTimestamp();

				for (var i = 0; i < journalCount; i++)
				{
					try
					{
						journal.Dequeue();
					}
					catch (Exception)
					{
					}
				}
			}
			catch (Exception e)
			{
				if (e is WebPostFailed)
				{
					Device.PlatformServices.LogDebug("WebPostFailed: " + ((WebPostFailed)e).Response);
				}

				if (e is WebException)
				{
					Device.PlatformServices.LogDebug("WebException raised");

					Device.PlatformServices.LogDebug(e.Message);
				}

				Device.PlatformServices.LogDebug("Journal did not flush: " + e.Message);

				// Any failure marks the network inactive, which halts QueueCommunication and
				// AttemptCommunication. The original exception is wrapped as JournalDidNotFlush
				// for callers.
				networkAvailability.IsActive = false;
				isProcessing = false;

				throw new JournalDidNotFlush("Journal did not flush", e);
			}

			isProcessing = false;
		}

		void WebPostEntireJournal(Journal journal)
		{
			// Produces apiHost, then a slash, the collected endpoint and the apikey query.
			var url = string.Format("{0}/{1}?apikey={2}", apiHost, Resources.Api.Collected, apiKey);
			Device.PlatformServices.LogDebug("Sending to collected");

			clientPoster.WebPostString(url, journal.JsonRepresentation, WebPosterCompression.GZip);
		}

		Task CachePost(string endpoint, int apiRevision, string payload)
		{
			return Task.Factory.StartNew(() =>
			{
				lock (myLock)
				{
					// Rotates only when the current journal is non-empty, has reached
					// MaxJournalSize, and its timestamp differs from the current second. The full
					// journal is closed after the new one is installed, so enqueueing continues
					// into the new journal.
					if (Journal.Timestamp != Utilities.GetUnixTimestamp() && Journal.Count > 0 && Journal.ApproximateJournalSizeInBytes >= Resources.MaxJournalSize)
					{
						var completeJournal = Journal;
						Journal = new Journal(apiKey);
						completeJournal.Close();
					}

					Journal.Enqueue(new ApiBlob(endpoint, apiRevision, payload));
				}
			});
		}
	}
}
