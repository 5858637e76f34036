/*
 * Runs a solution search on a remote controller for each distinct lowercased product instance and
 * collects the results per instance. With a callback, the searches run asynchronously. Each
 * instance gets an AsyncDocument, and event handlers update its progress and completion and send
 * an averaged percentage to the callback. The calling thread blocks until every instance has
 * signalled. Without a callback, the instances are searched one after another on the calling
 * thread. Each FindSolutions call builds a new IdfController, while the template service, URI and
 * flags are fixed at construction.
 */
using IXVEVO.SSF.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace IXVEVO.SSF.Controllers.IdfClient
{
	public class IdfChecker
	{   
		private readonly IdfSoftware.Controller.HarvesterTemplateService _harvesterTemplateService;
		/// <summary>
		/// Receives a percentage, a timestamp and either an IdfClientResult or an Exception; -1
		/// marks an error.
		/// </summary>
		private readonly Action<int, DateTime, object> _callback;
		private readonly Uri _uri;
		private readonly bool _justDownloadLedm;

		private Func<bool> _getCancelFlag;		
		/// <summary>
		/// When omitted, optOut and justDownloadLedm are false and there is no cancel-flag
		/// function.
		/// </summary>
		public IdfChecker(string url, Action<int, DateTime, object> callback = null) : this(url, false, callback) { }
		public IdfChecker(string url, bool optOut, Action<int, DateTime, object> callback = null) : this(url, optOut, callback, false) { }
		public IdfChecker(string url, bool optOut, Action<int, DateTime, object> callback, bool justDownloadLedm) : this(url, optOut, callback, justDownloadLedm, null) { }

		private readonly bool _asyncCall = true;
		private readonly bool _optOut = true;
		public IdfChecker(string url, bool optOut, Action<int, DateTime, object> callback, bool justDownloadLedm, Func<bool> getCancelFlag)
		{
			_uri = new Uri(url);
			_callback = callback ?? ((x, d, o) => { });
			// Only a caller-supplied callback selects the asynchronous path; the no-op default
			// lets later calls skip null checks.
			_asyncCall = callback != null;
			_harvesterTemplateService = new IdfSoftware.Controller.HarvesterTemplateService(_uri);
			_optOut = optOut;
			_justDownloadLedm = justDownloadLedm;
			_getCancelFlag = getCancelFlag;
		}

		/// <summary>
		/// Writes the entry assembly name, this assembly name and the product version to the debug
		/// log, only in debug mode.
		/// </summary>
		private void LogProductInfo()
		{
			if (DebugLog.IsDebug)
			{
				DebugLog.LogWithProductInfo(
					Assembly.GetEntryAssembly().GetName().Name,
					Assembly.GetExecutingAssembly().GetName().Name,
					Application.ProductVersion,
					true
				);
			}
		}

		public List<IdfCheckedResult> FindSolutions(IdfClientParams idfClientParams)
		{
			var controller = new IdfSoftware.Controller.IdfController(_uri, idfClientParams.Services, _harvesterTemplateService, _optOut, _justDownloadLedm, _getCancelFlag);			
			var asyncList = new Dictionary<string, AsyncDocument>();
			var checkedResult = new List<IdfCheckedResult>();
			LogProductInfo();
			if (_asyncCall)
			{
				// Instances are lowercased before Distinct, so names that differ only by case are
				// scanned once.
				foreach (var instance in idfClientParams.ProductInstances.Select(p => p.ToString().ToLower()).Distinct())
				{
					// A handler pair is added on each pass and every event reaches all of them, so
					// each pair acts only on the events whose TaskId is its own instance, the
					// lowercased instance key of asyncList.
					controller.FindSolutionDocumentsProgressChanged += (sender, e) =>
					{
						if (e.TaskId.ToString() == instance)
						{
							asyncList[e.TaskId.ToString()].Progress = e.ProgressPercentage;
							OnFindSolutionDocumentsProgressChanged(sender, e, instance, asyncList.Values.ToList());
						}
					};
					controller.FindSolutionDocumentsCompleted += (sender, e) =>
					{
						// The Complete flag records a task's result and sets its event only once.
						if (e.TaskId.ToString() == instance && !asyncList[e.TaskId.ToString()].Complete)
						{
							checkedResult.Add(new IdfCheckedResult(instance, e.FoundDocuments));
							asyncList[e.TaskId.ToString()].Progress = 100;
							OnFindSolutionDocumentsCompleted(sender, e, instance, asyncList.Values.ToList());
							// Signalled after the callback, so FindSolutions returns only once every
							// completion has been reported; Set returns true on success, so Complete
							// becomes true once the event is signalled.
							asyncList[e.TaskId.ToString()].Complete = asyncList[e.TaskId.ToString()].ManualReset.Set();
						}
					};
					// The entry is added and the handlers attached before the search starts, so
					// early events find their AsyncDocument.
					asyncList.Add(instance, new AsyncDocument());
					controller.FindSolutionDocumentsAysnc(instance);
				}
				// Reports 0 percent once every search has been started.
				_callback(0, DateTime.UtcNow, null);
				// Blocks until every instance's event is set; WaitHandle.WaitAll accepts at most
				// 64 handles.
				WaitHandle.WaitAll(asyncList.Values.Select(mr => mr.ManualReset).ToArray());
				foreach (var asyncDocument in asyncList.Values)
				{
					asyncDocument.ManualReset.Dispose();
				}
			}
			else
			{
				foreach (var instance in idfClientParams.ProductInstances.Select(p => p.ToString().ToLower()).Distinct())
				{
					try
					{
						var instanceTemp = instance;
						if (DebugLog.IsDebug)
						{
							DebugLog.LogDebugMessage($"[INFO] Start FindSolutionDocuments: {instanceTemp}");
						}
						// The controller may rewrite the instance string through ref, and the
						// result is recorded under the returned value.
						var solutions = controller.FindSolutionDocuments(ref instanceTemp);
						if (DebugLog.IsDebug)
						{
							DebugLog.LogDebugMessage($"[INFO] End FindSolutionDocuments: {instanceTemp}");
						}
						checkedResult.Add(new IdfCheckedResult(instanceTemp, solutions));
					}
					catch (Exception ex)
					{
						// A failing instance is logged and left out of the results, and the loop
						// goes on to the next one.
						DebugLog.LogDebugMessage($"Scan for product instance '{instance}' failed: {ex}");
					}
				}
			}
			return checkedResult;
		}

		private void OnFindSolutionDocumentsProgressChanged(object sender, IdfSoftware.Controller.FindSolutionProgressChangedEventArgs args, string productInstance, List<AsyncDocument> asyncDocuments)
		{
			try
			{
				var result = new IdfClientResult
				{
					EventDetails = args.EventDetails,
					Status = args.EventDetails,
					JsonResult = new ProductSolutionResult
					{
						EventDetails = args.EventDetails,
						ProductInstance = productInstance,
						Solutions = args.FoundDocuments
					},
				};
				var progress = CalculateProgress(asyncDocuments);
				_callback(progress, DateTime.UtcNow, result);
			}
			catch (Exception ex)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Error in IdfClient progress");
				}
				// A failure while building the result reaches the caller as percentage -1 with a
				// wrapped exception.
				_callback(-1, DateTime.UtcNow, new Exception(ErrorCodes.IdfClientError, ex));
			}
		}

		private void OnFindSolutionDocumentsCompleted(object sender, IdfSoftware.Controller.FindSolutionsCompletedEventArgs args, string productInstance, List<AsyncDocument> asyncDocuments)
		{
			try
			{
				// Status is the error text when the search failed, otherwise the name of
				// CompleteSuccess.
				var result = new IdfClientResult
				{
					EventDetails = null,
					Status = (args.Error != null) ? args.Error.ToString() : IdfResultStatus.CompleteSuccess.ToString(),
					JsonResult = new ProductSolutionResult
					{
						ProductInstance = productInstance,
						EventDetails = null,
						Solutions = args.FoundDocuments
					}

				};
				var progress = CalculateProgress(asyncDocuments);
				_callback(progress, DateTime.UtcNow, result);
			}
			catch (Exception ex)
			{
				if (DebugLog.IsDebug)
				{
					DebugLog.LogDebugMessage("Error in IdfClient progress");
				}
				_callback(-1, DateTime.UtcNow, new Exception(ErrorCodes.IdfClientError, ex));
			}
		}

		/// <summary>
		/// Averages the per-instance percentages with integer division, e.g. 100 and 49 give 149 /
		/// 2 = 74.
		/// </summary>
		private int CalculateProgress(List<AsyncDocument> asyncDocuments)
		{
			return asyncDocuments.Sum(d => d.Progress) / asyncDocuments.Count;
		}
	}
}
