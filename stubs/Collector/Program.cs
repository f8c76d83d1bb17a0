/*
 * Stand-in for the collector server that the library talks to (the real one is not available here).
 * It answers GET {host}/ping with the X-Pong header (and X-Request-DeviceInfo when started with
 * --request-device-info), and takes POST {host}/collected?apikey=KEY: it gunzips the journal when the
 * Content-Type says gzip and prints each entry (endpoint, revision, data). Nothing is stored.
 * Usage: mono Collector.exe [http://localhost:5123/api] [--request-device-info]
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

static class Program
{
	static void Main(string[] args)
	{
		var host = args.FirstOrDefault(a => !a.StartsWith("--")) ?? "http://localhost:5123/api";
		var requestDeviceInfo = args.Contains("--request-device-info");
		var listener = new HttpListener();
		listener.Prefixes.Add(host.TrimEnd('/') + "/");
		listener.Start();
		Console.WriteLine("collector listening on " + host);

		while (true)
		{
			var context = listener.GetContext();
			var request = context.Request;
			var response = context.Response;
			var path = request.Url.AbsolutePath.TrimEnd('/');
			try
			{
				if (request.HttpMethod == "GET" && path.EndsWith("/ping"))
				{
					response.AddHeader("X-Pong", "pong");
					if (requestDeviceInfo)
						response.AddHeader("X-Request-DeviceInfo", "true");
					Console.WriteLine("ping");
				}
				else if (request.HttpMethod == "POST" && path.EndsWith("/collected") && request.QueryString["apikey"] != null)
				{
					Stream body = request.InputStream;
					if ((request.ContentType ?? "").Contains("gzip"))
						body = new GZipStream(body, CompressionMode.Decompress);
					var journal = JArray.Parse(new StreamReader(body).ReadToEnd());
					Console.WriteLine("collected {0} entries for apikey {1}", journal.Count, request.QueryString["apikey"]);
					foreach (var entry in journal)
						Console.WriteLine("  {0} (rev {1}): {2}", entry["endpoint"], entry["apiRevision"], entry["dataString"]);
				}
				else
				{
					response.StatusCode = 404;
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("bad request: " + e.Message);
				response.StatusCode = 400;
			}
			response.Close();
		}
	}
}
