using System;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared
{
    public static class ObservableExtensions
    {
        /// <summary>
        /// The current value when it satisfies the predicate, else the first value selected from a
        /// later event that does; default when none does before the timeout.
        /// </summary>
        public static async Task<TResult> WaitForEventAsync<TEvent, TResult>(this IObservable<TEvent> events, Func<Task<TResult>> getCurrent, Func<TResult, bool> predicate, Func<TEvent, TResult> select, TimeSpan timeout, CancellationToken cancellationToken)
        {
            using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // Subscribed before the current value is read, so an event in between is not missed.
                // The task completes on the task pool, so the waiter goes on off the thread that
                // raised the event and does not hold it up.
                var next = events.Select(select).Where(predicate).FirstAsync().ToTask(timeoutSource.Token, TaskPoolScheduler.Default);
                var current = await getCurrent().ConfigureAwait(false);
                if (predicate(current))
                {
                    timeoutSource.Cancel();
                    return current;
                }

                timeoutSource.CancelAfter(timeout);
                try
                {
                    return await next.ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    return default;
                }
            }
        }
    }
}
