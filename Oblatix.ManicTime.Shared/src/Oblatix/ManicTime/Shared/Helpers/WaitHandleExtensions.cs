using System;
using System.Threading;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class WaitHandleExtensions
    {
        /// <summary>
        /// Sets the handle, ignoring one that is already disposed.
        /// </summary>
        public static void SafeSet(this EventWaitHandle waitHandle)
        {
            try
            {
                waitHandle.Set();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
