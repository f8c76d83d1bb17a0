namespace Xamarin
{
	/// <summary>
	///     The reporting severity.
	/// </summary>
	public enum ReportSeverity
	{
		/// <summary>
		///     Warning.
		/// </summary>
		Warning,

		/// <summary>
		///     Error.
		/// </summary>
		Error
	}
}
