/*
 * Web scan requests through IdfClientController with the in-memory cache and the
 * stand-in controller, and the controller's version.
 */
using IXVEVO.SSF.Common;
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace IXVEVO.SSF.Controllers.IdfClient.Tests
{
	/// <summary>
	/// Drives IdfClientController with an in-memory cache and a null request, then polls the cache
	/// until the background scan reaches 100 percent. The static constructor starts the loopback
	/// server first, so the settings point at it before any controller is built. The tests cover a
	/// successful scan, the Error and Timeout statuses, a stalled search next to one that finishes,
	/// a scan already in progress being left alone, and the version.
	/// </summary>
	public class IdfClientControllerTests
	{
		private readonly MemoryCache<ScanResult> _cache = new MemoryCache<ScanResult>();

		static IdfClientControllerTests()
		{
			// Reading Uri runs the server's start once, and that start writes the environment
			// settings.
			Assert.NotNull(TestServer.Uri);
		}

		private IdfClientController NewController(string query)
		{
			return new IdfClientController(query, _cache, null);
		}

		/// <summary>
		/// Waits for a result at 100 percent, and with lastInstance for that instance's own.
		/// </summary>
		private ScanResult RunToEnd(string query, string lastInstance = null)
		{
			var controller = NewController(query);
			controller.Run();
			var watch = Stopwatch.StartNew();
			while (watch.Elapsed < TimeSpan.FromSeconds(20))
			{
				var result = _cache.Get(controller.Key);
				// With several instances, another instance can reach 100 percent first, so
				// lastInstance waits for that instance's own result.
				if (result.Percentage == 100 && (lastInstance == null || (result.Result as IdfResult)?.JsonResult.ProductInstance == lastInstance))
				{
					return result;
				}
				Thread.Sleep(50);
			}
			throw new TimeoutException("The scan did not end.");
		}

		[Fact]
		public void RunEndsWithTheInstancesDocuments()
		{
			// Compressor is asked for next to Sfs and expected among the Solutions: 2 Sfs
			// documents and 1 Compressor document.
			var scan = RunToEnd("services=Sfs,Compressor&productInstances=printer-a100-sn0001");

			var result = Assert.IsType<IdfResult>(scan.Result);
			Assert.Equal("CompleteSuccess", result.Status);
			Assert.Equal("printer-a100-sn0001", result.JsonResult.ProductInstance);
			Assert.Equal(2, result.JsonResult.Solutions["Sfs"].Count);
			Assert.Single(result.JsonResult.Solutions["Compressor"]);
		}

		[Theory]
		[InlineData("services=Sfs&productInstances=unknown-instance", "Error")]
		[InlineData("services=Sfs&productInstances=hang&timeout=1", "Timeout")]
		public void RunEndsWithTheFailureStatus(string query, string status)
		{
			var result = Assert.IsType<IdfResult>(RunToEnd(query).Result);

			Assert.Equal(status, result.Status);
		}

		[Fact]
		public void RunCancelsAStalledSearchAfterAnotherEnds()
		{
			// The printer search ends quickly while hang stalls, so the wait targets hang's result
			// and expects Timeout.
			var result = Assert.IsType<IdfResult>(RunToEnd("services=Sfs&productInstances=printer-a100-sn0001,hang&timeout=3", "hang").Result);

			Assert.Equal("Timeout", result.Status);
		}

		[Fact]
		public void RunLeavesARunningScanAlone()
		{
			var controller = NewController("services=Sfs&productInstances=printer-a100-sn0001");
			// A 50 percent entry counts as a scan in progress.
			var running = new ScanResult { Percentage = 50, Time = DateTime.UtcNow, Result = "running" };
			_cache.Set(controller.Key, running);

			controller.Run();

			// Run must keep the very same object in the cache and start no scan.
			Assert.Same(running, _cache.Get(controller.Key));
		}

		[Fact]
		public void VersionIsTheControllerLibrarys()
		{
			Assert.Equal("1.0.0.0", NewController("services=Sfs&productInstances=a").Version());
		}
	}
}
