/*
 * Stand-in for the outside IdfSoftware.Controller library, which can't be had here. It searches
 * solution documents for a product instance by downloading <environmentUri>/<instance>.json (http on
 * this machine, or file://): a JSON object whose keys are service names and whose values are lists
 * of documents. Only the members that the IdfClient code calls are here.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace IdfSoftware.Controller
{
	/// <summary>
	/// Stand-in: holds the template service's base URI; nothing reads templates from it.
	/// </summary>
	public class HarvesterTemplateService
	{
		public Uri BaseUri { get; }

		public HarvesterTemplateService(Uri baseUri)
		{
			BaseUri = baseUri;
		}
	}

	public class FindSolutionProgressChangedEventArgs : ProgressChangedEventArgs
	{
		public FindSolutionProgressChangedEventArgs(object taskId, int progressPercentage, string eventDetails, Dictionary<string, List<object>> foundDocuments)
			: base(progressPercentage, taskId)
		{
			EventDetails = eventDetails;
			FoundDocuments = foundDocuments;
		}

		public object TaskId => UserState;
		public string EventDetails { get; }
		public Dictionary<string, List<object>> FoundDocuments { get; }
	}

	public class FindSolutionsCompletedEventArgs : AsyncCompletedEventArgs
	{
		public FindSolutionsCompletedEventArgs(object taskId, Dictionary<string, List<object>> foundDocuments, Exception error, bool cancelled)
			: base(error, cancelled, taskId)
		{
			FoundDocuments = foundDocuments;
		}

		public object TaskId => UserState;
		public Dictionary<string, List<object>> FoundDocuments { get; }
	}

	public class IdfController
	{
		private readonly Uri _environmentUri;
		private readonly string[] _services;
		private readonly Func<bool> _getCancelFlag;
		private readonly List<SearchTask> _tasks = new List<SearchTask>();

		public event EventHandler<FindSolutionProgressChangedEventArgs> FindSolutionDocumentsProgressChanged;
		public event EventHandler<FindSolutionsCompletedEventArgs> FindSolutionDocumentsCompleted;

		public IdfController(Uri environmentUri, string[] services, HarvesterTemplateService templateService, bool optOut, bool justDownloadLedm = false, Func<bool> getCancelFlag = null)
		{
			_environmentUri = environmentUri;
			_services = services;
			_getCancelFlag = getCancelFlag ?? (() => false);
		}

		/// <summary>
		/// Downloads the instance's documents and keeps the requested services; an unknown instance
		/// throws.
		/// </summary>
		public Dictionary<string, List<object>> FindSolutionDocuments(ref string productInstance)
		{
			using (var client = new WebClient { Encoding = Encoding.UTF8 })
			{
				return ReadDocuments(client.DownloadString(DocumentUri(productInstance)));
			}
		}

		/// <summary>
		/// Runs the same search on a background thread, raising progress and then completion; the
		/// wait handle is set when the search ends and stays set.
		/// </summary>
		public IAsyncResult FindSolutionDocumentsAysnc(string productInstance)
		{
			var task = new SearchTask(productInstance);
			lock (_tasks)
			{
				_tasks.Add(task);
			}
			new Thread(() => Search(task)) { IsBackground = true }.Start();
			return task;
		}

		/// <summary>
		/// Cancels every running search whose task id has the same text as taskId.
		/// </summary>
		public void CancelFindSolutionDocumentsAsync(object taskId)
		{
			lock (_tasks)
			{
				foreach (var task in _tasks.Where(t => t.AsyncState.ToString() == taskId.ToString()))
				{
					task.Cancel();
				}
			}
		}

		private void Search(SearchTask task)
		{
			var found = new Dictionary<string, List<object>>();
			Exception error = null;
			try
			{
				var instance = (string)task.AsyncState;
				FindSolutionDocumentsProgressChanged?.Invoke(this, new FindSolutionProgressChangedEventArgs(instance, 0, $"Searching {instance}", new Dictionary<string, List<object>>()));
				if (!IsCancelled(task))
				{
					var documents = ReadDocuments(task.Client.DownloadStringTaskAsync(DocumentUri(instance)).GetAwaiter().GetResult());
					var step = 0;
					foreach (var service in documents.Where(d => !IsCancelled(task)))
					{
						found[service.Key] = service.Value;
						var percentage = ++step * 100 / documents.Count;
						FindSolutionDocumentsProgressChanged?.Invoke(this, new FindSolutionProgressChangedEventArgs(instance, percentage, $"Found {service.Key}", new Dictionary<string, List<object>>(found)));
					}
				}
			}
			catch (Exception ex)
			{
				error = IsCancelled(task) ? null : ex;
			}
			finally
			{
				lock (_tasks)
				{
					_tasks.Remove(task);
				}
				task.Client.Dispose();
			}
			FindSolutionDocumentsCompleted?.Invoke(this, new FindSolutionsCompletedEventArgs(task.AsyncState, found, error, error == null && IsCancelled(task)));
			task.Complete();
		}

		private bool IsCancelled(SearchTask task)
		{
			if (!task.Cancelled && _getCancelFlag())
			{
				task.Cancel();
			}
			return task.Cancelled;
		}

		private Uri DocumentUri(string productInstance)
		{
			return new Uri($"{_environmentUri.AbsoluteUri.TrimEnd('/')}/{Uri.EscapeDataString(productInstance)}.json");
		}

		/// <summary>
		/// Keeps the requested services, ignoring case, under the name the document gives them; each
		/// document becomes a SolutionDocument.
		/// </summary>
		private Dictionary<string, List<object>> ReadDocuments(string json)
		{
			var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
			return JsonConvert.DeserializeObject<Dictionary<string, List<SolutionDocument>>>(json, settings)
				.Where(service => _services.Any(s => s.Equals(service.Key, StringComparison.OrdinalIgnoreCase)))
				.ToDictionary(service => service.Key, service => service.Value.Cast<object>().ToList());
		}

		private class SearchTask : IAsyncResult
		{
			private readonly ManualResetEvent _done = new ManualResetEvent(false);

			public SearchTask(string productInstance)
			{
				AsyncState = productInstance;
			}

			public WebClient Client { get; } = new WebClient { Encoding = Encoding.UTF8 };
			public bool Cancelled { get; private set; }
			public object AsyncState { get; }
			public WaitHandle AsyncWaitHandle => _done;
			public bool CompletedSynchronously => false;
			public bool IsCompleted { get; private set; }

			public void Cancel()
			{
				Cancelled = true;
				Client.CancelAsync();
			}

			public void Complete()
			{
				IsCompleted = true;
				_done.Set();
			}
		}
	}
}
