using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.AsyncHelpers
{
    /// <summary>
    /// A lock for async code, not re-entrant. A free lock is granted even when the token is
    /// already cancelled, so clean-up code can still take it.
    /// </summary>
    public class AsyncLock
    {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public Task<IDisposable> LockAsync(CancellationToken cancellationToken)
        {
            return LockAsync(Timeout.InfiniteTimeSpan, cancellationToken);
        }

        public async Task<IDisposable> LockAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (!_semaphore.Wait(0) && !await _semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
            {
                throw new TimeoutException("Lock not acquired in time.");
            }
            return new Disposable(() => _semaphore.Release());
        }
    }
}
