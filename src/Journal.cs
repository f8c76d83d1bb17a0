/*
 * Keeps one journal of pending API blobs in memory and mirrors it to a gzip-named JSON file on
 * disk. Every Enqueue, Dequeue or Clear marks a change, stamps the update time and schedules a
 * delayed check. That check writes the queue, or deletes the file when the queue is empty, once
 * the journal has been quiet for 5 seconds or unsaved for 60. Journals are rebuilt from disk by
 * parsing their filename and reading the stored blobs. Close cancels any pending check, flushes
 * under the lock and then empties the in-memory queue, leaving the file.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Text;
using System.Linq;
using System.Collections.Concurrent;

namespace Xamarin.InsightsCore {
	/// <summary>
	/// Enqueue, Dequeue and Clear hide the Queue&lt;ApiBlob&gt; members rather than override them,
	/// so calls made through a Queue&lt;ApiBlob&gt; reference skip the lock and change tracking.
	/// </summary>
	internal sealed class Journal : Queue<ApiBlob>
	{
		/// <summary>
		/// Guards every access to the underlying queue; the timestamps and flags set by Enqueue,
		/// Dequeue and Clear are updated outside it.
		/// </summary>
		private readonly object myLock = new object();
		public event SavedEventHandler SavedJournal;
		public delegate void SavedEventHandler (object sender);
		public string JournalName;
		public int Timestamp;
		internal int lastJournalSaveTime;
		internal int lastUpdateTime;
		CancellationTokenSource writeJournalCheckCancelToken;
		Task writeJournalCheckTask;
		private bool changeSinceLastWrite;

		public Journal(string apikey, IEnumerable<ApiBlob> blobs) : this(apikey)
		{
			lock (myLock) {
				foreach (var blob in blobs)
					base.Enqueue(blob);
			}
		}

		public Journal(string apikey, string journalName, int timestamp, string uniqueKey, IEnumerable<ApiBlob> blobs) : this(apikey, journalName, timestamp, uniqueKey)
		{
			lock (myLock) {
				foreach (var blob in blobs)
					base.Enqueue(blob); 			
			}

		}

		public Journal() : this ("notvalidapikey")
		{
			
		}

		public Journal(string apikey) : this(apikey, Resources.JournalFilename, Utilities.GetUnixTimestamp(), GenerateRandomString())
		{

		}

		/// <summary>
		/// journalName is a format template filled as timestamp, API key, unique key; for example
		/// 1400000000 and "abc" give XamarinInsightsJournalv2-1400000000-abc-&lt;key&gt;.json.gz,
		/// while a name parsed from disk has no placeholders and passes through unchanged.
		/// </summary>
		public Journal (string apikey, string journalName, int timestamp, string uniqueKey)
		{
			JournalName = string.Format (journalName, timestamp, apikey, uniqueKey);
			Timestamp = timestamp;
			lastJournalSaveTime = Utilities.GetUnixTimestamp();
			lastUpdateTime = Utilities.GetUnixTimestamp();
			writeJournalCheckTask = null;
			writeJournalCheckCancelToken = null;
			// Starts true so the first check or Close acts on the file even before any blob is
			// queued.
			changeSinceLastWrite = true;
		}
		
		internal void SetJournalName (int timestamp, string apiKey, string uniqueKey = null)
		{
			if (uniqueKey == null)
				uniqueKey = GenerateRandomString ();

			JournalName = string.Format (Resources.JournalFilename, timestamp, apiKey, uniqueKey);
		}

		public string JsonRepresentation {
			get {
				lock (myLock) {
					return TinyJson.Serialize (this.ToArray (), 0, JsonDebug.Disabled);
				}
			}
		}

		public int ApproximateJournalSizeInBytes {
			get {
				lock (myLock) {
					// Counts only the UTF-8 bytes of each blob's DataString, not the JSON wrapping
					// added on write.
					return this.Sum(blob => Encoding.UTF8.GetByteCount( blob.DataString ));
				}
			}
		}
		
		private void OnSavedJournal ()
		{
			if (SavedJournal != null)
				SavedJournal (this);
			
		}
		
		internal static string GenerateRandomString ()
		{
			// Yields 32 hex characters without dashes, which fits the [A-Za-z0-9]+ uniquekey group
			// of the filename pattern.
			return Guid.NewGuid ().ToString ().Replace ("-", string.Empty);
		}

		public static Journal FromJournalFilenameMangler (JournalFilenameMangler mangler)
		{
			var itemList = IOWriter.ReadBlobImage (mangler.JournalName);
			return new Journal(mangler.ApiKey, mangler.JournalName, mangler.Timestamp, mangler.UniqueKey, itemList);
		}

		public static Journal FromFilename (string filename)
		{
			return FromJournalFilenameMangler (JournalFilenameMangler.MangleFilename (filename));
		}
		
		void QueueCheckJournalShouldWrite ()
		{
			//The task is already queued somewhere, nerp
			if (writeJournalCheckTask != null)
				return;

			writeJournalCheckCancelToken = new CancellationTokenSource ();
			// A non-null task marks a check as pending, so repeated changes inside the delay share
			// one check.
			writeJournalCheckTask = Utilities.Delay (5000, writeJournalCheckCancelToken.Token).ContinueWith (CheckJournalShouldWrite, TaskContinuationOptions.OnlyOnRanToCompletion);
		}

		internal void CheckJournalShouldWrite (Task delayTask)
		{
			writeJournalCheckTask = null;

			if (!changeSinceLastWrite)
				return;

			var timeSinceLastUpdate = Utilities.GetUnixTimestamp() - lastUpdateTime;
			var timeSinceLastWrite = Utilities.GetUnixTimestamp() - lastJournalSaveTime;

			//try to write when it's been at least 5 seconds 
			if (timeSinceLastUpdate >= 5 || timeSinceLastWrite >= 60) {
				bool hasSomethingToWrite;

				lock (myLock) {
					hasSomethingToWrite = this.Any ();
					// Cleared before the write, so a blob enqueued while writing flags the next check.
					changeSinceLastWrite = false;
				}

				//There's crap in here
				if (hasSomethingToWrite) {
					IOWriter.WriteDiskImage (JournalName, JsonRepresentation);
					lastJournalSaveTime = Utilities.GetUnixTimestamp ();
				} else {
					// An empty journal removes its file instead of writing an empty array.
					Device.PlatformServices.DeleteFile (JournalName);
				}

				OnSavedJournal ();
			} else {
				//Queue the next write check
				QueueCheckJournalShouldWrite ();
			}
		}

		internal void WriteToDisk() {
			IOWriter.WriteDiskImage (JournalName, JsonRepresentation);
			lastJournalSaveTime = Utilities.GetUnixTimestamp ();

			OnSavedJournal ();
		}

		internal void Enqueue (ApiBlob blob)
		{
			lock (myLock)
				base.Enqueue (blob);
			
			lastUpdateTime = Utilities.GetUnixTimestamp ();
			changeSinceLastWrite = true;
			QueueCheckJournalShouldWrite ();
		}

		internal ApiBlob Dequeue ()
		{
			ApiBlob item;

			lock (myLock) {
				item = base.Dequeue ();
			}

			lastUpdateTime = Utilities.GetUnixTimestamp ();
			changeSinceLastWrite = true;
			QueueCheckJournalShouldWrite ();
			return item;
		}

		public void Clear ()
		{
			lock (myLock) {
				base.Clear ();
			}

			lastUpdateTime = Utilities.GetUnixTimestamp ();
			changeSinceLastWrite = true;
			QueueCheckJournalShouldWrite ();
		}

		/// <summary>
		/// Flushes under the lock so no blob can be added between the emptiness test and the write.
		/// </summary>
		public void Close ()
		{
			//Cancel all check operations
			if (writeJournalCheckTask != null)
				writeJournalCheckCancelToken.Cancel ();

			bool hasSomething;

			lock (myLock) {
				if (!changeSinceLastWrite) {
					Device.PlatformServices.LogDebug ("No chance since last write, moving on.");
				}
				else
				{
					hasSomething = this.Any ();
					if (hasSomething) {
						Device.PlatformServices.LogDebug ("journal not empty, writing to: " + JournalName);
						IOWriter.WriteDiskImage (JournalName, JsonRepresentation);
						lastJournalSaveTime = Utilities.GetUnixTimestamp ();
					} else {
						Device.PlatformServices.DeleteFile (JournalName);
					}
				}
			}

			// Emptied without Clear, whose check would delete the file just written.
			lock (myLock)
				base.Clear ();
		}
	}
}
