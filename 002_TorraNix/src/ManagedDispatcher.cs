using System;
using System.Threading.Tasks;

namespace TorraNix
{
    /// <summary>
    /// Runs work off the UI thread, so long scans and copies leave the window responsive.
    /// </summary>
    public class ManagedDispatcher
    {
        public void InvokeOutsideUIThread(Action action)
        {
            Task.Run(action);
        }
    }
}
