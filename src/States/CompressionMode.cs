/*
 * Direction passed to GetCompressedStream: compress or decompress.
 */
namespace Xamarin.InsightsCore.States
{
	internal enum CompressionMode
	{
		Compress,
		Decompress
	}
}
