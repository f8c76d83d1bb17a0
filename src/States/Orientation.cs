/*
 * String labels for device orientations, covering flipped, face-up and face-down positions, with
 * unknown as a fallback.
 */
namespace Xamarin.InsightsCore.States
{
	internal static class Orientation
	{
		public const string Landscape = "landscape";
		public const string Portrait = "portrait";
		public const string LandscapeFlipped = "landscapeFlipped";
		public const string PortraitFlipped = "portraitFlipped";
		public const string FaceUp = "faceUp";
		public const string FaceDown = "faceDown";
		public const string Unknown = "unknown";
	}
}
