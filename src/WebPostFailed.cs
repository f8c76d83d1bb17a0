/*
 * Exception that carries the response text of a failed web post; the base Message keeps its
 * default value.
 */
using System;
using System.Diagnostics.Contracts;
using Xamarin.InsightsCore.Json;
using Xamarin.InsightsCore.States;

namespace Xamarin.InsightsCore
{
    internal class WebPostFailed : Exception
    {
        public readonly string Response;
        public WebPostFailed(string response)
        {
            Response = response;
        }
    }
}
