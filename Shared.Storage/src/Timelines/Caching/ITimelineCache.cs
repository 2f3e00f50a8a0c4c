using System.Collections.Generic;

namespace Shared.Storage.Timelines.Caching
{
    /// <summary>
    /// The current state of every timeline, kept in memory.
    /// </summary>
    public interface ITimelineCache
    {
        IEnumerable<Timeline> Timelines { get; }

        /// <summary>
        /// Null for an unknown timeline.
        /// </summary>
        Timeline Get(string timelineKey);
    }
}
