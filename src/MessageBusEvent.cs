/*
 * Message bus events, whose single member is for sending device info.
 */
namespace Xamarin.InsightsCore
{
	internal enum MessageBusEvent
	{
		SendDeviceInfo
	}
}
