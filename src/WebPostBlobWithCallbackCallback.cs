/*
 * Callback signature that receives a web post's string return value.
 */
namespace Xamarin.InsightsCore
{
	internal delegate void WebPostBlobWithCallbackCallback(string returnValue);
}
