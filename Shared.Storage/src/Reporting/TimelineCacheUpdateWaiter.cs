/*
 * Turns timeline cache notifications into an awaitable task. Any update completes the current
 * task. Reset swaps in a fresh task only once the current one has completed, so a wait still
 * pending keeps its task.
 */
using System;
using System.Threading.Tasks;
using Shared.Storage.Timelines.Caching;

namespace Shared.Storage.Reporting
{
    /// <summary>
    /// Wait completes once a timeline was updated since the last Reset.
    /// </summary>
    public class TimelineCacheUpdateWaiter : IDisposable
    {
        private readonly IDisposable _subscription;
        /// <summary>
        /// RunContinuationsAsynchronously keeps awaiting code from running inside the subscription
        /// callback that sets the result.
        /// </summary>
        private TaskCompletionSource<bool> _updated = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public TimelineCacheUpdateWaiter(IObservable<TimelineCacheUpdated> timelineCacheUpdated)
        {
            // TrySetResult makes every update after the first a no-op until Reset.
            _subscription = timelineCacheUpdated.Subscribe(_ => _updated.TrySetResult(true));
        }

        public Task Wait() => _updated.Task;

        public void Reset()
        {
            if (_updated.Task.IsCompleted)
                _updated = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public void Dispose()
        {
            _subscription.Dispose();
        }
    }
}
