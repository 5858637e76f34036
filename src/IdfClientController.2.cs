using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using IXVEVO.SSF.Common;
using IdfSoftware.Controller;

namespace IXVEVO.SSF.Controllers.IdfClient
{
    /// <summary>
    /// Runs a web scan request on a background thread and stores progress and results under the
    /// request key.
    /// </summary>
    public class IdfClientController : Controller<IdfClientParams>
    {
        private IdfController _controller;
        private static readonly string IdfControllerEnvironmentUri = SsfConfigurationManager.AppSettings["IdfControllerEnvironmentUri"];
        private static readonly string HarvesterTemplateServiceBaseUri = SsfConfigurationManager.AppSettings["HarvesterTemplateServiceBaseUri"];
        private bool OptOut = false;

        /// <summary>
        /// Missing settings are only logged here; the Uri constructors in Run then fail on a null
        /// value.
        /// </summary>
        static IdfClientController()
        {
            if (IdfControllerEnvironmentUri == null)
            {
                DebugLog.LogDebugMessage("No IDFController URL found in config file.");
            }

            if (HarvesterTemplateServiceBaseUri == null)
            {
                DebugLog.LogDebugMessage("No Harvester Template URL found in config file.");
            }
        }

        public IdfClientController(string queryString, ICache<ScanResult> cache, HttpListenerRequest request)
            : base(queryString, cache, request)
        {
            // A timeout of 0 means unset and becomes 100 seconds, since it is multiplied by 1000
            // for the wait.
            if (Param.Timeout == 0)
            {
                Param.Timeout = 100;
            }
        }

        public override void Run()
        {
            // A second request with the same key returns at once and leaves the running scan's
            // results in place.
            if (IsScanInProgress())
            {
                DebugLog.LogDebugMessage(string.Format("IDF Scan already in progress for key: {0}", Key));
                return;
            }

            var harvesterTemplateService = new HarvesterTemplateService(new Uri(HarvesterTemplateServiceBaseUri));

            // get IDF checker
            _controller = new IdfController(new Uri(IdfControllerEnvironmentUri), Param.Services, harvesterTemplateService, OptOut);
            _controller.FindSolutionDocumentsProgressChanged += ControllerOnFindSolutionDocumentsProgressChanged;
            _controller.FindSolutionDocumentsCompleted += ControllerOnFindSolutionDocumentsCompleted;

            // Results are reset before the worker starts so readers see a fresh status instead of
            // a prior scan's.
            ResetResults(DateTime.UtcNow, "Starting Scan...");

            // need to monitor timing
            var thread = new Thread(FindSolutionThreadWithTimeout);
            thread.Start();
        }

        /// <summary>
        /// Starts every lookup, then waits on their handles so a stalled run can be cancelled after
        /// the timeout.
        /// </summary>
        private void FindSolutionThreadWithTimeout()
        {
            // set up wait handles
            var asyncResults = Param.ProductInstances.Select(productInstance =>
                      _controller.FindSolutionDocumentsAysnc(HttpUtility.UrlDecode(productInstance.ToString()))).ToList();
            var handles = asyncResults.Select(asyncResult => asyncResult.AsyncWaitHandle).ToList();
            var remainingAsyncResults = handles.Count;

            // monitor any result with timeout
            int index;
            do
            {
                // Each wait gets the full timeout again, so total time can reach the timeout times
                // the number of instances; the handle array is rebuilt but never shrinks.
                index = WaitHandle.WaitAny(handles.ToArray(), Param.Timeout*1000);
                if (index != WaitHandle.WaitTimeout)
                {
                    remainingAsyncResults--;
                }
            } while (remainingAsyncResults > 0 && index != WaitHandle.WaitTimeout);

            // if still remaining cancel the request
            if (index == (int) WaitHandle.WaitTimeout && remainingAsyncResults > 0)
            {
                foreach (var productInstance in Param.ProductInstances)
                {
                    _controller.CancelFindSolutionDocumentsAsync(productInstance);
                }
            }

            // otherwise, we've already completed and no one is cancelling the context
        }

        private void ControllerOnFindSolutionDocumentsCompleted(object sender, FindSolutionsCompletedEventArgs e)
        {
            DebugLog.LogDebugMessage("IDF Scan completed");

            try
            {
                var productSolution = new ProductSolution
                {
                    ProductInstance = e.TaskId as string,
                    Solutions = e.FoundDocuments,
                    EventDetails = e.Error != null ? string.Format("{0}\n{1}", e.Error.Message, e.Error.StackTrace) : ""
                };
                // An error takes precedence over cancellation when both are reported.
                var status = IdfResultStatus.CompleteSuccess;
                if (e.Error != null)
                {
                    status = IdfResultStatus.Error;
                    DebugLog.LogDebugMessage("IDF Scan error occurred.");
                }
                else if (e.Cancelled)
                {
                    status = IdfResultStatus.Timeout;
                    DebugLog.LogDebugMessage("IDF Scan timed out or was cancelled.");
                }

                var idfResult = new IdfResult
                {
                    JsonResult = productSolution,
                    Status = status.ToString(),
                    EventDetails = productSolution.EventDetails ?? string.Empty
                };

                // Each instance's completion writes progress 100, so the stored result reflects
                // the latest instance to finish.
                SetResults(100, DateTime.UtcNow, idfResult);
            }
            catch (Exception ex)
            {
                DebugLog.LogDebugMessage(string.Format("Error in IdfClient complete handler: {0}", ex));
                SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.IdfClientError, ex));
            }
        }

        private void ControllerOnFindSolutionDocumentsProgressChanged(object sender,
            FindSolutionProgressChangedEventArgs e)
        {
            DebugLog.LogDebugMessage(string.Format("IDF Scan progress: {0}", e.ProgressPercentage));

            var productSolution = new ProductSolution
            {
                ProductInstance = e.TaskId as string,
                Solutions = e.FoundDocuments,
                EventDetails = e.EventDetails
            };
            var idfResult = new IdfResult
            {
                JsonResult = productSolution,
                Status = IdfResultStatus.InProgress.ToString(),
                EventDetails = productSolution.EventDetails ?? string.Empty,
            };

            // Progress is capped at 98 so 100 is only reported by the completion handler.
            var progress = e.ProgressPercentage;
            if (e.ProgressPercentage > 98)
            {
                progress = 98;
            }

            SetResults(progress, DateTime.UtcNow, idfResult);
        }

        public string Version()
        {
            return typeof(IdfController).Assembly.GetName().Version.ToString();
        }

        protected override string GetKey()
        {
            return Param.GetKey();
        }
    }
}
