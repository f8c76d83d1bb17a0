/*
 * Supplies an unhandled-exception event that can stand in for the platform's own source.
 */
using System;

namespace Xamarin.InsightsCore
{
	interface IMockUnhandledExceptionEventEmitter
	{
		event EventHandler<PortableUnhandledExceptionEventArgs> UnhandledException;
	}
}
