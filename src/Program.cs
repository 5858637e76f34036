/*
 * The service's start: an HTTP listener on the configured prefix that serves scan requests on
 * /IdfClient. POST starts a scan through IdfClientController, GET reads the cached result for the
 * same parameters; both answer the ScanResult as JSON.
 */
using IXVEVO.SSF.Common;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Text;

namespace IXVEVO.SSF.Controllers.IdfClient
{
	public static class Program
	{
		public static void Main()
		{
			var prefix = SsfConfigurationManager.AppSettings["ListenerPrefix"];
			var cache = new MemoryCache<ScanResult>();
			var listener = new HttpListener();
			listener.Prefixes.Add(prefix);
			listener.Start();
			DebugLog.LogDebugMessage($"Listening on {prefix}");
			while (listener.IsListening)
			{
				var context = listener.GetContext();
				try
				{
					Handle(context, cache);
				}
				catch (Exception ex)
				{
					DebugLog.LogDebugMessage($"Request failed: {ex}");
				}
			}
		}

		/// <summary>
		/// Answers one request: the ScanResult for its key, 400 for a bad parameter, 404 for an
		/// unknown path or a scan that was never started.
		/// </summary>
		private static void Handle(HttpListenerContext context, ICache<ScanResult> cache)
		{
			var request = context.Request;
			var status = 200;
			string body;
			if (!request.Url.AbsolutePath.TrimEnd('/').Equals("/IdfClient", StringComparison.OrdinalIgnoreCase))
			{
				status = 404;
				body = "Not found";
			}
			else
			{
				try
				{
					var controller = new IdfClientController(request.Url.Query, cache, request);
					if (request.HttpMethod == "POST")
					{
						controller.Run();
					}
					var result = cache.Get(controller.Key);
					if (result == null)
					{
						status = 404;
					}
					body = result == null ? "No scan started for these parameters" : JsonConvert.SerializeObject(result);
				}
				catch (ArgumentException ex)
				{
					status = 400;
					body = ex.Message;
				}
			}
			var bytes = Encoding.UTF8.GetBytes(body);
			context.Response.StatusCode = status;
			context.Response.ContentType = status == 200 ? "application/json" : "text/plain";
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}
	}
}
