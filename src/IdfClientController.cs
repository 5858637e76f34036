/*
 * Runs a cached, timed solution scan in the background for the product instances in the query
 * parameters. Run builds an IdfController from the configured URIs, wires its events to
 * SetResults, resets the cached result and starts a thread. That thread launches one asynchronous
 * search per instance and waits for them. If a wait times out while searches are still pending, it
 * cancels the search for every instance. Progress events store InProgress results capped at 98
 * percent, and completion events store a final status at 100 percent under the key built from the
 * parameters.
 */
using IXVEVO.SSF.Common;
using IdfSoftware.Controller;
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;

namespace IXVEVO.SSF.Controllers.IdfClient
{
	public class IdfClientController : Controller<IdfClientParams>
	{       
		private IdfController _controller;
		private bool OptOut { get; set; }
        	
	    /// <summary>
	    /// Reads both service URIs once per process; a missing setting is only logged here.
	    /// </summary>
	    static IdfClientController()
		{
			IdfControllerEnvironmentUri = SsfConfigurationManager.AppSettings["IdfControllerEnvironmentUri"];
			HarvesterTemplateServiceBaseUri = SsfConfigurationManager.AppSettings["HarvesterTemplateServiceBaseUri"];
			if (IdfControllerEnvironmentUri == null)
			{
				DebugLog.LogDebugMessage("No IDFController URL found in config file.");
			}
			if (HarvesterTemplateServiceBaseUri == null)
			{
				DebugLog.LogDebugMessage("No Harvester Template URL found in config file.");
			}
		}

		private static readonly string IdfControllerEnvironmentUri;
		private static readonly string HarvesterTemplateServiceBaseUri;

		public IdfClientController(string queryString, ICache<ScanResult> cache, HttpListenerRequest request) : base(queryString, cache, request)
		{
			// Timeout is in seconds, and 0 becomes 100 seconds.
			if (Param.Timeout == 0)
			{
				Param.Timeout = 100;
			}
		}

		public override void Run()
		{
			// A second Run for the same key while a scan is in progress only logs a message and
			// leaves the running scan alone.
			if (!IsScanInProgress())
			{
				var templateService = new HarvesterTemplateService(new Uri(HarvesterTemplateServiceBaseUri));
				_controller = new IdfController(new Uri(IdfControllerEnvironmentUri), Param.Services, templateService, OptOut, false);
				_controller.FindSolutionDocumentsProgressChanged += ControllerOnFindSolutionDocumentsProgressChanged;
				_controller.FindSolutionDocumentsCompleted += ControllerOnFindSolutionDocumentsCompleted;
				// The handlers are attached and the results reset before the thread starts, so the
				// reset cannot overwrite an early event.
				ResetResults(DateTime.UtcNow, "Starting Scan...");
				var thread = new Thread(FindSolutionThreadWithTimeout);
				thread.Start();
			}
			else
			{
				DebugLog.LogDebugMessage($"IDF Scan already in progress for key: {Key}");
			}
		}

		/// <summary>
		/// Returns the version of the assembly that defines IdfController.
		/// </summary>
		public string Version()
		{
			return typeof(IdfController).Assembly.GetName().Version.ToString();
		}

		private void FindSolutionThreadWithTimeout()
		{
			// URL-decodes each instance and starts one asynchronous search per instance, keeping
			// its wait handle.
			var waitHandles = Param.ProductInstances.Select(productInstance => _controller.FindSolutionDocumentsAysnc(HttpUtility.UrlDecode(productInstance.ToString()))).Select(asyncResult => asyncResult.AsyncWaitHandle).ToList();
			var numberOfTasks = waitHandles.Count;
			int completed;
			do 
			{
				// Each WaitAny waits up to Timeout seconds, e.g. 100 gives 100000 ms; the limit
				// applies to each wait, not to the whole scan.
				completed = WaitHandle.WaitAny(waitHandles.ToArray(), Param.Timeout * 1000, false);
				if (completed != WaitHandle.WaitTimeout)
				{
					// Each signalled return counts one task as finished and drops its handle, so a
					// handle that stays set is not counted again; the loop ends when the count
					// reaches zero or a wait times out.
					--numberOfTasks;
					waitHandles.RemoveAt(completed);
				}
			}
			while (numberOfTasks > 0 && completed != WaitHandle.WaitTimeout);

			// On a timeout with tasks left, every instance is cancelled; the loop does not check
			// which ones already finished.
			if (completed == WaitHandle.WaitTimeout && numberOfTasks > 0)
			{
				foreach (var productInstance in Param.ProductInstances)
				{
					_controller.CancelFindSolutionDocumentsAsync(productInstance);
				}
			}
		}

		private void ControllerOnFindSolutionDocumentsCompleted(object sender, FindSolutionsCompletedEventArgs e)
		{
			DebugLog.LogDebugMessage("IDF Scan completed");
			try
			{
				var result = new ProductSolution
				{
					ProductInstance = e.TaskId as string,
					Solutions = e.FoundDocuments,
					EventDetails = (e.Error != null) ? $"{e.Error.Message}\n{e.Error.StackTrace}" : "",
				};
				// Error takes precedence over Cancelled; a cancelled search, such as one stopped
				// by the timeout loop, maps to Timeout.
				var resultStatus = IdfResultStatus.CompleteSuccess;
				if (e.Error != null)
				{
					resultStatus = IdfResultStatus.Error;
					DebugLog.LogDebugMessage("IDF Scan error occurred.");
				}
				else if (e.Cancelled)
				{
					resultStatus = IdfResultStatus.Timeout;
					DebugLog.LogDebugMessage("IDF Scan timed out or was cancelled.");
				}
				var finalResult = new IdfResult
				{
					JsonResult = result,
					Status = resultStatus.ToString(),
					EventDetails = (result.EventDetails ?? string.Empty)
				};
				// 100 percent is stored only by this handler, including when the stored result is
				// an exception.
				SetResults(100, DateTime.UtcNow, finalResult);
			}
			catch (Exception ex)
			{
				DebugLog.LogDebugMessage($"Error in IdfClient complete handler: {ex}");
				SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.IdfClientError, ex));
			}
		}

		private void ControllerOnFindSolutionDocumentsProgressChanged(object sender, FindSolutionProgressChangedEventArgs e)
		{
			DebugLog.LogDebugMessage($"IDF Scan progress: {e.ProgressPercentage}");
			var result = new ProductSolution
			{
				ProductInstance = e.TaskId as string,
				Solutions = e.FoundDocuments,
				EventDetails = e.EventDetails,
			};
			var finalResult = new IdfResult
			{
				JsonResult = result,
				Status = IdfResultStatus.InProgress.ToString(),
				EventDetails = (result.EventDetails ?? string.Empty)
			};
			var percentage = e.ProgressPercentage;
			// Capped at 98 so an in-progress result never shows 100, the value the completion
			// handler sets.
			if (e.ProgressPercentage > 98)
			{
				percentage = 98;
			}
			SetResults(percentage, DateTime.UtcNow, finalResult);
		}

		/// <summary>
		/// The cache key comes from the services and product instances in the parameters.
		/// </summary>
		protected override string GetKey()
		{
			return Param.GetKey();
		}
	}
}
