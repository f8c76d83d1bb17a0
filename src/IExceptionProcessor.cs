using System;
using System.Collections;
using System.Collections.Generic;
using Xamarin.InsightsCore.Json;

namespace Xamarin.InsightsCore
{
	internal interface IExceptionProcessor
	{
		/// <summary>
		/// Gets the exception stack trace.
		/// </summary>
		/// <returns>String.</returns>
		string GetStackTrace(Exception exception);

		/// <summary>
		/// Gathers extra info on an exception.
		/// </summary>
		IDictionary GatherExtraDataForException(Exception exception);

		/// <summary>
		/// Gathers extra history from devices that can support it.
		/// </summary>
		/// <returns>The logs.</returns>
		IEnumerable<Log> GatherLogs();
	}
}
