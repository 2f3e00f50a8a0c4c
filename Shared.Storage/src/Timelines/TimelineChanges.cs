using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines
{
    public class TimelineChanges
    {
        public TimelineChanges(Timeline timeline, Change[] changes)
        {
            Timeline = timeline;
            Changes = changes;
        }

        /// <summary>
        /// The timeline as stored when the changes were read.
        /// </summary>
        public Timeline Timeline { get; }

        public Change[] Changes { get; }
    }
}
