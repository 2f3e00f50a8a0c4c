using ManicTime.Storage;

namespace Shared.Storage.Reporting
{
    /// <summary>
    /// What one update writes to a report besides its generator's own rows: the report row, the
    /// timeline row, folders, groups and group lists.
    /// </summary>
    public class ReportUpdate
    {
        public string SubscriptionKey { get; set; }
        public string TimelineKey { get; set; }
        public string TimelinePublishKey { get; set; }
        /// <summary>
        /// The report's stamp before the update; null for a new report.
        /// </summary>
        public RandomSequence Timestamp { get; set; }
        /// <summary>
        /// The last change the update takes in; null when it takes none.
        /// </summary>
        public RandomSequence NewSubscriptionPosition { get; set; }
        public EntityCache EntityCache { get; set; }
        public ReportTimeline ExistingTimeline { get; set; }
        public ReportTimeline CreateTimeline { get; set; }
        public ReportTimeline UpdateTimeline { get; set; }
        public ReportFolder[] CreateFolders { get; set; }
        public ReportFolder[] UpdateFolders { get; set; }
        public int[] DeleteFolderIds { get; set; }
        public ReportGroup[] CreateGroups { get; set; }
        public ReportGroup[] UpdateGroups { get; set; }
        public int[] DeleteGroupIds { get; set; }
        public ReportGroupList[] CreateGroupLists { get; set; }
        public ReportGroupList[] UpdateGroupLists { get; set; }
        public int[] DeleteGroupListIds { get; set; }
    }
}
