namespace Xamarin.InsightsCore.States
{
	internal enum FuzzyNetworkState
	{
		/// <summary>
		/// Network is completely unlimited.
		/// </summary>
		Unlimited,

		/// <summary>
		/// Network is limited but historical.
		/// </summary>
		Limited,

		/// <summary>
		/// Network is unavailable or expensive.
		/// </summary>
		Expensive,

		/// <summary>
		/// Network is not available.
		/// </summary>
		None
	}
}
