/*
 * Network operations: posting an API blob or JSON string, and pinging a host for a string
 * dictionary.
 */
using System.Collections.Generic;

namespace Xamarin.InsightsCore
{
	internal interface IWebPoster
	{
		void WebPostBlob(string host, string apikey, ApiBlob blob);
		void WebPostString(string endpoint, string json, WebPosterCompression compressionType = WebPosterCompression.GZip);
		IDictionary<string, string> TestPing(string host);
	}
}
