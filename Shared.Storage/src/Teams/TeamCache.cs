/*
 * Keeps an in-memory set of teams keyed by team id, fed in two ways: pushed TeamSaved events and
 * full reloads from the team database when the list is stale. Both paths change the cache manager
 * only while holding _syncRoot. Both publish each resulting change on one subject, which Observe
 * exposes to subscribers. Dispose ends only the TeamSaved subscription.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Caching;

namespace Shared.Storage.Teams
{
    public class TeamCache : IDisposable
    {
        private readonly TeamDatabase _teamDatabase;
        private readonly TimestampedValueCacheManager<int, Team> _cacheManager;
        private readonly IDisposable _teamSavedSubscription;
        private readonly Subject<CachedValueUpdated<int, Team>> _cacheUpdatedSubject;

        public Team[] Teams => _cacheManager.Values;
        private readonly object _syncRoot = new object();

        public TeamCache(TeamDatabase teamDatabase, IObservable<TeamSaved> teamSavedObservable)
        {
            _teamDatabase = teamDatabase;
            // The cache manager reads each team's Timestamp and keys entries by TeamId; the ?.
            // lets a null team give a null timestamp instead of throwing.
            _cacheManager = new TimestampedValueCacheManager<int, Team>(te => te?.Timestamp, te => te.TeamId);
            // The subject exists before subscribing, so a TeamSaved arriving during construction
            // can be passed on.
            _cacheUpdatedSubject = new Subject<CachedValueUpdated<int, Team>>();
            _teamSavedSubscription = teamSavedObservable.Subscribe(OnTeamSaved);
        }

        public Team Get(int teamId)
        {
            lock (_syncRoot)
            {
                return _cacheManager.Get(teamId);
            }
        }

        public async Task<Team[]> RefreshCacheIfStaleAsync(TimeSpan maxAge, CancellationToken cancellationToken)
        {
            Team[] cachedBefore;

            lock (_syncRoot)
            {
                if (!_cacheManager.IsListStale(maxAge))
                    return Teams;

                cachedBefore = Teams; // get before because fetch is async
            }

            // The database fetch runs outside the lock, so Get and OnTeamSaved are not blocked
            // while it waits.
            var cachedAfter = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

            lock (_syncRoot)
            {
                // Staleness is checked again after the fetch because the lock was released
                // meanwhile; if the list is no longer stale, the fetched teams are discarded and
                // the current ones are returned.
                if (_cacheManager.IsListStale(maxAge))
                {
                    var changes = _cacheManager.UpdateList(cachedBefore, cachedAfter);
                    foreach (var v in changes)
                        _cacheUpdatedSubject.OnNext(v);
                }

                return Teams;
            }
        }

        public IObservable<CachedValueUpdated<int, Team>> Observe()
        {
            // OnNext is called while _syncRoot is held; ObserveOn moves observer callbacks onto
            // the scheduler instead of running them on that thread.
            return _cacheUpdatedSubject.ObserveOn(Schedulers.TaskPool); // always notify on TaskPool thread
        }

        public void Dispose()
        {
            _teamSavedSubscription.Dispose();
        }

        private void OnTeamSaved(TeamSaved value)
        {
            lock (_syncRoot)
            {
                // A null result means the cache manager produced no change for this save, so
                // nothing is published.
                var cacheValueUpdateResult = _cacheManager.Update(value.TeamId, value.TeamAfterSave);
                if (cacheValueUpdateResult != null)
                    _cacheUpdatedSubject.OnNext(cacheValueUpdateResult);
            }
        }
    }
}
