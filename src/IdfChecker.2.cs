using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IXVEVO.SSF.Common;
using IdfSoftware.Controller;

namespace IXVEVO.SSF.Controllers.IdfClient
{
    /// <summary>
    /// Finds solutions for each distinct product instance, either synchronously or through the
    /// asynchronous events when a callback was supplied.
    /// </summary>
    public class IdfChecker
    {
        private readonly HarvesterTemplateService _harvesterTemplateService;
        private readonly Action<int, DateTime, object> _callback;
        private readonly Uri _uri;
        private readonly bool _asyncCall = true;
        private readonly bool _optOut = true;

        /// <summary>
        /// With no callback a no-op callback is stored and lookups run synchronously; supplying one
        /// switches to the parallel path.
        /// </summary>
        public IdfChecker(string url, Action<int, DateTime, object> callback = null)
        {
            _uri = new Uri(url);
            _callback = callback ?? ((x, d, o) => { });
            _asyncCall = callback != null;
            _harvesterTemplateService = new HarvesterTemplateService(_uri);
        }

        /// <summary>
        /// Same as the other constructor, but lets the caller choose the opt-out flag, which
        /// otherwise stays true.
        /// </summary>
        public IdfChecker(string url, bool optOut, Action<int, DateTime, object> callback = null)
        {
            _uri = new Uri(url);
            _callback = callback ?? ((x, d, o) => { });
            _asyncCall = callback != null;
            _harvesterTemplateService = new HarvesterTemplateService(_uri);
            _optOut = optOut;
        }

        /// <summary>
        /// Instances are lower-cased and de-duplicated first, so "ABC" and "abc" are looked up once
        /// and keyed by the same string.
        /// </summary>
        public List<IdfCheckedResult> FindSolutions(IdfClientParams idfClientParams)
        {
            var controller = new IdfController(_uri, idfClientParams.Services, _harvesterTemplateService, _optOut);
            var asyncList = new Dictionary<string, AsyncDocument>();
            var checkedResult = new List<IdfCheckedResult>();

            if (_asyncCall)
            {
                foreach (var instance in idfClientParams.ProductInstances.Select(p => p.ToString().ToLower()).Distinct())
                {
                    // Each pass adds another handler to the same controller, so every event
                    // reaches all handlers; each indexes asyncList by the event's task id, so the
                    // id must match a lower-cased instance key or the lookup throws.
                    controller.FindSolutionDocumentsProgressChanged +=
                        delegate(object sender, FindSolutionProgressChangedEventArgs e)
                        {
                            asyncList[e.TaskId.ToString()].Progress = e.ProgressPercentage;
                            OnFindSolutionDocumentsProgressChanged(sender, e, instance, asyncList.Values.ToList());
                        };

                    controller.FindSolutionDocumentsCompleted +=
                        delegate(object sender, FindSolutionsCompletedEventArgs e)
                        {
                            // The Complete check makes a repeated completion for one task add its
                            // result only once.
                            if (!asyncList[e.TaskId.ToString()].Complete)
                            {
                                checkedResult.Add(new IdfCheckedResult(instance, e.FoundDocuments));
                                // Set returns true when signalling succeeds, which marks the entry
                                // complete and releases its wait handle.
                                asyncList[e.TaskId.ToString()].Complete = asyncList[e.TaskId.ToString()].ManualReset.Set();
                                asyncList[e.TaskId.ToString()].Progress = 100;
                                OnFindSolutionDocumentsCompleted(sender, e, instance, asyncList.Values.ToList());
                            }
                        };

                    // The entry is added before the lookup starts so an early event can find its
                    // key.
                    asyncList.Add(instance, new AsyncDocument());
                    controller.FindSolutionDocumentsAysnc(instance);
                }

                // Progress 0 with no result tells the caller the lookups have started.
                _callback(0, DateTime.UtcNow, null);

                // Blocks with no timeout until every lookup signals; a lookup that never completes
                // holds this call forever.
                WaitHandle.WaitAll(asyncList.Values.Select(mr => mr.ManualReset).ToArray());
            }
            else
            {
                // In the synchronous path a failing instance is logged and skipped, so the result
                // can have fewer entries than instances.
                foreach (var instance in idfClientParams.ProductInstances.Select(p => p.ToString().ToLower()).Distinct())
                {
                    try
                    {
                        var foundDocuments = controller.FindSolutionDocuments(instance);
                        checkedResult.Add(new IdfCheckedResult(instance, foundDocuments));
                    }
                    catch (Exception e)
                    {
                        Common.DebugLog.LogDebugMessage(string.Format("Scan for product instance '{0}' failed: {1}", instance, e));
                    }
                }
            }

            return checkedResult;
        }

        private void OnFindSolutionDocumentsProgressChanged(object sender,
            FindSolutionProgressChangedEventArgs args, string productInstance, List<AsyncDocument> asyncDocuments)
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
                    }
                };

                // Overall progress is the mean of all tasks' progress, so the callback sees
                // aggregate, not per-instance, progress.
                var progress = CalculateProgress(asyncDocuments);
                _callback(progress, DateTime.Now, result);
            }
            catch (Exception e)
            {
                if (Common.DebugLog.IsDebug)
                {
                    Common.DebugLog.LogDebugMessage("Error in IdfClient progress");
                }
                // Progress -1 signals to the callback that the result is an error, wrapped with
                // the client error code.
                _callback(-1, DateTime.UtcNow, new Exception(ErrorCodes.IdfClientError, e));
            }
        }

        private void OnFindSolutionDocumentsCompleted(object sender,
            FindSolutionsCompletedEventArgs args, string productInstance, List<AsyncDocument> asyncDocuments)
        {
            try
            {
                var result = new IdfClientResult
                {
                    EventDetails = null,
                    Status = args.Error != null ? args.Error.ToString() : IdfResultStatus.CompleteSuccess.ToString(),
                    JsonResult = new ProductSolutionResult
                    {
                        ProductInstance = productInstance,
                        EventDetails = null,
                        Solutions = args.FoundDocuments
                    }
                };

                var progress = CalculateProgress(asyncDocuments);
                _callback(progress, DateTime.Now, result);
            }
            catch (Exception e)
            {
                if (Common.DebugLog.IsDebug)
                {
                    Common.DebugLog.LogDebugMessage("Error in IdfClient progress");
                }
                _callback(-1, DateTime.UtcNow, new Exception(ErrorCodes.IdfClientError, e));
            }
        }

        /// <summary>
        /// Integer mean of task progress; for 3 tasks at 100, 50 and 0 it gives 150 / 3 = 50. An
        /// empty list would divide by zero.
        /// </summary>
        private int CalculateProgress(List<AsyncDocument> asyncDocuments)
        {
            var totalTask = asyncDocuments.Count;
            return asyncDocuments.Sum(d => d.Progress) / totalTask;
        }
    }
}
