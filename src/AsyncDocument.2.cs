using System.Threading;
using IdfSoftware.Controller;

namespace IXVEVO.SSF.Controllers.IdfClient
{
    /// <summary>
    /// Tracks one asynchronous lookup; the event starts unsignalled so a wait on it blocks until
    /// the completed handler sets it.
    /// </summary>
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
