/*
 * Runs a background loop that, every 10 seconds, asks TeamCache to reload its teams if the list is
 * older than 10 minutes. StartAsync launches the loop without waiting and reports success at once.
 * StopAsync cancels the loop and waits at most one minute for it to end.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Shared.Storage.Teams
{
    public class TeamCacheRefreshService : IStartupService
    {
        private readonly TeamCache _teamCache;
        private Task _refreshTask;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public TeamCacheRefreshService(TeamCache teamCache)
        {
            _teamCache = teamCache;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _refreshTask = StartRefreshingAsync(_cancellationTokenSource.Token);
            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _cancellationTokenSource.Cancel();
            return Task.WhenAny(_refreshTask, Task.Delay(TimeSpan.FromMinutes(1), cancellationToken));
        }

        private async Task StartRefreshingAsync(CancellationToken cancellationToken)
        {
            // One observer stays subscribed for the loop's whole lifetime and ignores every
            // notification.
            using (_teamCache.Observe().Subscribe(_ => { }))
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    await _teamCache.RefreshCacheIfStaleAsync(TimeSpan.FromMinutes(10), cancellationToken).ConfigureAwait(false);
                    // Cancellation makes Task.Delay or the refresh throw, ending the task as
                    // canceled; the WhenAny in StopAsync does not rethrow that.
                    await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
