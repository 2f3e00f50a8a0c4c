/*
 * Bundles what one report update carries: activities to create, update or delete, hourly activity
 * time-table deltas, and changes to groups and group lists with their old keys and per-hour time
 * deltas. Boolean flags say whether group times, group list times and activity names tied to group
 * list names are refreshed. The class only holds these values and runs no logic itself.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// The attribute silences one analyzer rule for this class, with DTO given as the
    /// justification.
    /// </summary>
    [SuppressMessage("", "CPR0065", Justification = "DTO")]
    public class ActivityReportUpdate
    {
        // Updated activities
        public ReportUpdate ReportUpdate { get; set; }
        public ActivityReportActivity[] CreateActivities { get; set; }
        public ActivityReportActivity[] UpdateActivities { get; set; }
        public int[] DeleteActivityIds { get; set; }

        public bool UpdateActivityNamesWithGroupListNames { get; set; }
       
        public ActivityTimeTableDeltas ActivityTimeTableDeltas { get; set; }

        // Updated groups / group lists
        public byte[] CommonReportGroupTypes { get; set; }
        public bool UpdateGroupTimes { get; set; }
        public bool UpdateGroupListTimes { get; set; }
        /// <summary>
        /// Maps an int id to the common key it held before this update; the next dictionary does
        /// the same for group lists.
        /// </summary>
        public Dictionary<int, ActivityReportCommonKey> OldGroupKeys { get; set; }
        public Dictionary<int, ActivityReportCommonKey> OldGroupListKeys { get; set; }
        public ActivityReportTimeDelta[] GroupTimeDeltas { get; set; }
        public ActivityReportTimeDelta[] GroupListTimeDeltas { get; set; }
    }
}
