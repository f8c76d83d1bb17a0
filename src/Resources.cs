/*
 * Shared constants: the journal file name format and the regex that matches it, a size limit,
 * stored cache file names, exception notes, a journal deserialization regex, ping replies, API
 * names and app-state tracking strings.
 */
namespace Xamarin.InsightsCore
{
	internal static class Resources
	{
		/// <summary>
		/// The placeholders take a timestamp, an API key and a unique key, in the same order as the
		/// named groups of JournalFilenameMatch.
		/// </summary>
		public const string JournalFilename = "XamarinInsightsJournalv2-{0}-{1}-{2}.json.gz";			// v2: add timestamp; compress output
		/// <summary>
		/// The timestamp group accepts digits only, and both key groups accept only ASCII letters
		/// and digits, so names built from other characters will not match.
		/// </summary>
		public const string JournalFilenameMatch = @"XamarinInsightsJournalv2-(?<timestamp>\d+)-(?<apikey>[A-Za-z0-9]+)-(?<uniquekey>[A-Za-z0-9]+).json.gz";
		/// <summary>
		/// 1024 * 256 = 262144 bytes, which is 256 KiB.
		/// </summary>
		public const int MaxJournalSize = 1024 * 256;

		public const string StoredDeviceInfoHash = "xamInsightsDeviceInfo.hash";		// v2: device info merged into crashblob; persist hash and only update on developer command
		public const string StoredIdentityHash = "xamInsightsIdentity.hash";			// v2: only update identity on new engagement
		public const string StoredLastCommunicationTime = "xamInsightsLastCommunicationTime.cache";

		public const string UnhandledExceptionNote = "X-Unhandled-Exception";
		public const string HandledExceptionNote = "X-Handled-Exception";

		// this is a pretty terrible regex for journal deserialization
		public const string JournalDeSerializeMatcher =
			"\\s*{(?:(?:\\s*\"apiRevision\":\\s?(?<apiRevision>\\d+),?)|(?:\\s*\"dataString\":\\s?\"(?<dataString>(?:[^\"\\\\]|\\\\.)*)\",?)|(?:\\s*\"endpoint\":\\s?\"(?<endpoint>.*?)\",?)|(?:\\s*\"getType\":\\s?\"(?<getType>.*?)\",?))+\\s*}";

		public const string PingOkayReply = "X-Pong";
		public const string PingRequestDeviceInfoReply = "X-Request-DeviceInfo";

		/// <summary>
		/// Short lowercase API name strings.
		/// </summary>
		internal static class Api
		{
			public const string Collected = "collected";
			public const string Crash = "crash";
			public const string CrashBlob = "crashblob";
			public const string Device = "device";
			public const string Identity = "identity";
			public const string Ping = "ping";
			public const string Session = "session";
			public const string Track = "track";
		}

		/// <summary>
		/// AppState carries the same "X-" prefix as the exception notes, while the remaining
		/// strings name lifecycle statuses.
		/// </summary>
		internal static class TrackStrings
		{
			// app states

			public const string AppState = "X-App-State";
			public const string AppStatus = "Status";
			public const string AppTerminated = "Terminated";
			public const string AppStarted = "Started";
			public const string AppResumed = "Resumed";
			public const string AppBackgrounded = "Background";
			public const string AppCrashed = "Crashed";
		}
	}
}
