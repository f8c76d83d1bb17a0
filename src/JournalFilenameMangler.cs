/*
 * Parses a journal filename back into its timestamp, API key and unique key, throwing a logged
 * exception when the name does not fit the pattern.
 */
using System;

namespace Xamarin.InsightsCore
{
	class JournalFilenameIsNotValid : Exception
	{
		public override string Message {
			get {
				return "Could not match against filename: " + filename;
			}
		}

		private readonly string filename;
		public JournalFilenameIsNotValid (string filename)
		{
			this.filename = filename;
			Device.PlatformServices.LogDebug ("Journal filename is not valid: " + filename);
		}

	
	}
	class JournalFilenameMangler
	{
		public static JournalFilenameMangler MangleFilename (string filename)
		{
			// The pattern is unanchored, so a full path containing the name still matches and
			// JournalName keeps the whole input.
			var matcher = new System.Text.RegularExpressions.Regex (Resources.JournalFilenameMatch);
			if (string.IsNullOrEmpty (filename) || !matcher.IsMatch (filename))
				throw new JournalFilenameIsNotValid (filename);

			var match = matcher.Match (filename);
			// Convert.ToInt32 throws OverflowException for a timestamp digit run beyond int range.
			return new JournalFilenameMangler {
				Timestamp = Convert.ToInt32 (match.Groups ["timestamp"].Value),
				ApiKey = match.Groups ["apikey"].Value,
				UniqueKey = match.Groups ["uniquekey"].Value,
				JournalName = filename,
			};
		}
		public string ApiKey;

		public string JournalName;
		public int Timestamp;
		public string UniqueKey;
	}
}
