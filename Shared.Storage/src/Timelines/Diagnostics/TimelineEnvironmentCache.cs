/*
 * Exposes all timeline environments through a StoreCache that loads them with GetAllAsync and is
 * given the database's Version counter.
 */
using Shared.Storage.Caching;

namespace Shared.Storage.Timelines.Diagnostics
{
    public class TimelineEnvironmentCache
    {
        private readonly StoreCache<TimelineEnvironment> _cache;

        public TimelineEnvironmentCache(TimelineEnvironmentDatabase environmentDatabase)
        {
            _cache = new StoreCache<TimelineEnvironment>(environmentDatabase.GetAllAsync, () => environmentDatabase.Version);
        }

        public TimelineEnvironment[] Environments => _cache.Values;
    }
}
