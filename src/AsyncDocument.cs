/*
 * Tracks one asynchronous scan: a completion flag, a wait handle that is set when it finishes, and
 * its percent progress.
 */
using System.Threading;

namespace IXVEVO.SSF.Controllers.IdfClient
{
	public class AsyncDocument
	{
		public bool Complete { get; set; }
		public ManualResetEvent ManualReset { get; set; }
		public int Progress { get; set; }
		public AsyncDocument()
		{
			Complete = false;
			ManualReset = new ManualResetEvent(false);
			Progress = 0;
		}
	}
}
