/*
 * Names the type identifiers used for crash blobs.
 */
namespace Xamarin.InsightsCore.Json
{
	internal static class CrashBlobTypes
	{
		public const string PLCrashReporter = "plcrashreporter";
	}
}
