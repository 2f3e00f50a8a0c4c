/*
 * Wraps an action as an IDisposable; Empty does nothing.
 */
using System;

namespace Oblatix.ManicTime.Shared
{
    public sealed class Disposable : IDisposable
    {
        public static readonly Disposable Empty = new Disposable(null);

        private Action _dispose;

        public Disposable(Action dispose)
        {
            _dispose = dispose;
        }

        public void Dispose()
        {
            // Taking the action out atomically runs it at most once, even on repeated or
            // concurrent Dispose calls.
            System.Threading.Interlocked.Exchange(ref _dispose, null)?.Invoke();
        }
    }
}
