/*
 * Holds an activity's report id, activity id, merge flag and local start and end, all set once by
 * the constructor. Either id may be null.
 */
using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// Only the time of an activity.
    /// </summary>
    public class ActivityReportActivityTime
    {
        /// <summary>
        /// localStart and localEnd become StartTime and EndTime unchanged, offset included.
        /// </summary>
        public ActivityReportActivityTime(int? reportId, int? activityId, bool canBeMerged, DateTimeOffset localStart, DateTimeOffset localEnd)
        {
            ReportId = reportId;
            ActivityId = activityId;
            CanBeMerged = canBeMerged;
            StartTime = localStart;
            EndTime = localEnd;
        }

        public int? ReportId { get; }
        public int? ActivityId { get; }
        public bool CanBeMerged { get; }
        public DateTimeOffset StartTime { get; }
        public DateTimeOffset EndTime { get; }
    }
}
