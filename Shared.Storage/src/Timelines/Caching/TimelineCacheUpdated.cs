/*
 * Holds a single timeline key, set once in the constructor and read-only afterwards.
 */
namespace Shared.Storage.Timelines.Caching
{
    public class TimelineCacheUpdated
    {
        public TimelineCacheUpdated(string timelineKey)
        {
            TimelineKey = timelineKey;
        }

        public string TimelineKey { get; }
    }
}
