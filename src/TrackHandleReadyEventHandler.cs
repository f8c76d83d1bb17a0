/*
 * Handler signature taking a source object and TrackHandleReadyEventArgs.
 */
namespace Xamarin.InsightsCore
{
	internal delegate void TrackHandleReadyEvent(object source, TrackHandleReadyEventArgs e);
}
