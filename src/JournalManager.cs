/*
 * Finds the journal file to send next: from the platform directory listing it keeps names carrying
 * the given API key, picks the smallest timestamp and loads that file.
 */
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System;

namespace Xamarin.InsightsCore
{
	static class JournalManager
	{
		public static Journal GetOldestJournal (string apiKey)
		{
			var filename = GetOldestJournalFilename (Device.PlatformServices.GetDirectoryListing (), apiKey);
			
			if (filename == null)
				return null;
			// Any read or parse failure yields an empty journal for that file, which the caller
			// deletes before it moves on to the next one.
			try {
				return Journal.FromJournalFilenameMangler(filename);
			} catch (Exception) {
				return new Journal (filename.ApiKey, filename.JournalName, filename.Timestamp, filename.UniqueKey);
			}
		}

		public static JournalFilenameMangler GetOldestJournalFilename (IEnumerable<string> listing, string apiKey)
		{
			Device.PlatformServices.LogDebug ("New filelisting: " + listing);

			var filenameMatcher = new System.Text.RegularExpressions.Regex (Resources.JournalFilenameMatch);

			// Orders numerically by timestamp, so files stamped 1500 and 1200 give 1200; OrderBy
			// is stable, so equal stamps keep listing order.
			var oldestJournalFilename = listing.Where (filename => filenameMatcher.IsMatch (filename))
				.Where (filename => filenameMatcher.Match (filename).Groups ["apikey"].Value == apiKey)
				.OrderBy (filename => Convert.ToInt32 (filenameMatcher.Match (filename).Groups ["timestamp"].Value))
				.FirstOrDefault ();

			if (string.IsNullOrEmpty (oldestJournalFilename))
				return null;

			Device.PlatformServices.LogDebug ("oldest journal: " + oldestJournalFilename);
			
			return JournalFilenameMangler.MangleFilename (oldestJournalFilename);
		}

		/// <summary>
		/// Removes only the file; a Journal already loaded from it keeps its blobs.
		/// </summary>
		public static void DeleteJournal (string journalFilename)
		{
			Device.PlatformServices.LogDebug ("Deleting Journal: " + journalFilename);
			Device.PlatformServices.DeleteFile (journalFilename);
		}
	}
}
