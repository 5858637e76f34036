/*
 * A loopback HTTP server for the tests that serves the stand-in's data files and never answers a
 * request for hang.json; starting it points the service's settings at it.
 */
using IXVEVO.SSF.Common;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace IXVEVO.SSF.Controllers.IdfClient.Tests
{
	/// <summary>
	/// Starts lazily on the first read of Uri. It finds a free loopback port, serves files from the
	/// data directory on a background thread and writes the URI into both settings the service
	/// reads. Requests for /hang.json are never answered.
	/// </summary>
	internal static class TestServer
	{
		private static readonly Lazy<string> _uri = new Lazy<string>(Start);

		public static string Uri => _uri.Value;

		public static string DataDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

		private static string Start()
		{
			// Port 0 makes the system choose a free port, and the probe is stopped so HttpListener
			// can bind that port.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var uri = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
			probe.Stop();
			var listener = new HttpListener();
			listener.Prefixes.Add(uri);
			listener.Start();
			// Requests are handled one at a time. The thread is a background thread so it does not
			// keep the test process alive.
			new Thread(() => { while (true) Serve(listener.GetContext()); }) { IsBackground = true }.Start();
			// This must happen before any controller reads these settings.
			SsfConfigurationManager.AppSettings["IdfControllerEnvironmentUri"] = uri;
			SsfConfigurationManager.AppSettings["HarvesterTemplateServiceBaseUri"] = uri;
			return uri;
		}

		private static void Serve(HttpListenerContext context)
		{
			if (context.Request.Url.AbsolutePath == "/hang.json")
			{
				// The response is never closed, so the client waits until its own timeout or
				// cancel.
				return;
			}
			var file = Path.Combine(DataDirectory, context.Request.Url.AbsolutePath.TrimStart('/'));
			// A missing file answers 404, and WebClient turns that into an exception.
			context.Response.StatusCode = File.Exists(file) ? 200 : 404;
			if (File.Exists(file))
			{
				var bytes = File.ReadAllBytes(file);
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			}
			context.Response.Close();
		}
	}
}
