/*
 * Request body encoding: plain JSON (None) or GZip-compressed.
 */
namespace Xamarin.InsightsCore
{
	internal enum WebPosterCompression
	{
		None,
		GZip,
	}
}
