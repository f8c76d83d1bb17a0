#if !SILVERLIGHT
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Xamarin.InsightsCore
{
	internal class WebPoster40 : IWebPoster
	{
		/// <summary>
		/// Post a blob.
		/// </summary>
		/// <param name="host">Host.</param>
		/// <param name="apiKey">API key.</param>
		/// <param name="blob">Blob.</param>
		public void WebPostBlob(string host, string apiKey, ApiBlob blob)
		{
			this.WebPostString(host + blob.GetApiPath(apiKey), blob.DataString, WebPosterCompression.GZip);
		}

		/// <summary>
		/// Submits a request.
		/// </summary>
		private static Task<WebResponse> Submit(WebRequest request, string json, WebPosterCompression compressionType = WebPosterCompression.None)
		{
			return Task.Factory.StartNew(() =>
				{
					if (json.Length > 0)
					{
						var writeTask = Task.Factory.FromAsync(request.BeginGetRequestStream, result =>
							{
								using (var stream = request.EndGetRequestStream(result))
								{
									WriteStringToStream(stream, json, compressionType);
								}
							}, TaskCreationOptions.None);

						writeTask.Wait();
					}

					var responseTask = Task.Factory.FromAsync<WebResponse>(request.BeginGetResponse, request.EndGetResponse, TaskCreationOptions.None);
					responseTask.Wait();

					return responseTask.Result;
				});
		}

		public void WebPostString(string endpoint, string json, WebPosterCompression compressionType = WebPosterCompression.GZip)
		{
			var request = WebRequest.Create(endpoint) as HttpWebRequest;
			request.Method = "POST";

			Device.PlatformServices.LogDebug("sending to " + endpoint + ": " + json);

			if (!Device.PlatformServices.IsCompressedStreamSupported())
			{
				compressionType = WebPosterCompression.None;
			}

			switch (compressionType)
			{
				case WebPosterCompression.None:
					{
						request.ContentType = "application/json";
					}

					break;

				case WebPosterCompression.GZip:
					{
						request.ContentType = "application/x-gzip";
					}

					break;
			}

			var postTask = Submit(request, json, compressionType);
			postTask.Wait();
			var result = postTask.Result;
			Device.PlatformServices.LogDebug("response headers: " + result.Headers);
			result.Close();
		}

		public System.Collections.Generic.IDictionary<string, string> TestPing(string host)
		{
			Device.PlatformServices.LogDebug("Trying ping: " + host + "/ping");

			try
			{
				var request = WebRequest.Create(host + "/ping") as HttpWebRequest;
				if (request == null)
				{
					return new System.Collections.Generic.Dictionary<string, string>();
				}

				request.Method = "GET";

				var postTask = Submit(request, "", WebPosterCompression.None);
				postTask.Wait();
				var result = postTask.Result;

				var headers = new System.Collections.Generic.Dictionary<string, string>();

				foreach (var key in result.Headers.AllKeys)
				{
					headers[key] = result.Headers[key];
				}

				result.Close();

				return headers;
			}
			catch (Exception e) when (e is WebException || e is AggregateException)
			{
				return new System.Collections.Generic.Dictionary<string, string>();
			}
		}

		/// <summary>
		/// Writes the json string to a stream.
		/// </summary>
		private static void WriteStringToStream(Stream stream, string content, WebPosterCompression compressionType)
		{
			switch (compressionType)
			{
				case WebPosterCompression.None:
					var jsonBytes = new UTF8Encoding().GetBytes(content);
					stream.Write(jsonBytes, 0, jsonBytes.Length);
					stream.Flush();
					break;

				case WebPosterCompression.GZip:
					byte[] gzipBuffer = System.Text.Encoding.UTF8.GetBytes(content);
					var gzipStream = Device.PlatformServices.GetCompressedStream(stream, States.CompressionMode.Compress);
					using (gzipStream)
					{
						gzipStream.Write(gzipBuffer, 0, gzipBuffer.Length);
					}

					stream.Flush();
					break;

				default:
					throw new Exception("Unknown compressionType: " + compressionType);
			}
		}
	}
}
#endif
