/*
 * Enabled or Disabled flag for JSON debugging.
 */
namespace Xamarin.InsightsCore
{
	internal enum JsonDebug
	{
		Enabled,
		Disabled,
	}
}
