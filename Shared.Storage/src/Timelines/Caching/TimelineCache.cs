/*
 * Keeps every timeline in memory, keyed by TimelineKey. The first access to any member loads all
 * timelines from the timeline service synchronously, blocking the caller. After that, Update
 * replaces a timeline and publishes its key to subscribers. The service is taken lazily, so it is
 * resolved only on that first load.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;

namespace Shared.Storage.Timelines.Caching
{
    /// <summary>
    /// Loads every timeline on first use; the timeline store hands it each timeline it saves, and
    /// every update is announced to the observers.
    /// </summary>
    public class TimelineCache : ITimelineCache, IObservable<TimelineCacheUpdated>
    {
        private readonly Lazy<ITimelineService> _timelineService;
        private readonly Subject<TimelineCacheUpdated> _updated = new Subject<TimelineCacheUpdated>();
        /// <summary>
        /// Null until first use; GetTimelines fills it.
        /// </summary>
        private ConcurrentDictionary<string, Timeline> _timelines;

        public TimelineCache(Lazy<ITimelineService> timelineService)
        {
            _timelineService = timelineService;
        }

        /// <summary>
        /// Returns a snapshot array, so later updates do not change what a caller is iterating.
        /// </summary>
        public IEnumerable<Timeline> Timelines => GetTimelines().Values.ToArray();

        public Timeline Get(string timelineKey)
        {
            return GetTimelines().TryGetValue(timelineKey, out var timeline) ? timeline : null;
        }

        public void Update(Timeline timeline)
        {
            // Adds or replaces by key, so a timeline not present at load time is added.
            GetTimelines()[timeline.TimelineKey] = timeline;
            // The Subject notifies subscribers synchronously after the dictionary holds the new
            // value, so a Get from their handler already sees it.
            _updated.OnNext(new TimelineCacheUpdated(timeline.TimelineKey));
        }

        public IDisposable Subscribe(IObserver<TimelineCacheUpdated> observer)
        {
            return _updated.Subscribe(observer);
        }

        private ConcurrentDictionary<string, Timeline> GetTimelines()
        {
            // On a race, LazyInitializer may run this load more than once but stores only one
            // result. A load that throws leaves the field null, so the next access retries.
            return LazyInitializer.EnsureInitialized(ref _timelines, () => new ConcurrentDictionary<string, Timeline>(
                _timelineService.Value.GetTimelinesAsync(CancellationToken.None).GetAwaiter().GetResult().ToDictionary(t => t.TimelineKey)));
        }
    }
}
