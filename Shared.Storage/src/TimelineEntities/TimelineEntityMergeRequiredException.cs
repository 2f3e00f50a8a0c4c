using System;

namespace Shared.Storage.TimelineEntities
{
    /// <summary>
    /// The change would make two entities the same, and the caller did not allow merging them.
    /// </summary>
    public class TimelineEntityMergeRequiredException : Exception
    {
        public TimelineEntityMergeRequiredException(string message) : base(message)
        {
        }
    }
}
