using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// A user's timeline. The key identifies it in the store, the publish key in reports.
    /// EntityId is the highest entity id in use; Timestamp changes with every stored change.
    /// </summary>
    public class Timeline
    {
        public string TimelineKey { get; set; }
        public string PublishKey { get; set; }
        public string Name { get; set; }
        public ChangeLogSchema Schema { get; set; }
        public int OwnerId { get; set; }
        public string EnvironmentId { get; set; }
        public TimelineUpdateProtocol UpdateProtocol { get; set; }
        public int EntityId { get; set; }
        public RandomSequence LastChangeId { get; set; }
        public RandomSequence Timestamp { get; set; }

        /// <summary>
        /// Null when the timeline has no changes.
        /// </summary>
        public RandomSequence GetLastChangeId()
        {
            return LastChangeId;
        }
    }
}
