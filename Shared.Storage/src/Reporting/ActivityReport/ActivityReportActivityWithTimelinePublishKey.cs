/*
 * Pairs a report activity with its timeline's publish key. StartTime and EndTime read through
 * ActivityReportActivity, which must be set first.
 */
using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    public class ActivityReportActivityWithTimelinePublishKey
    {
        public ActivityReportActivity ActivityReportActivity { get; set; }
        public string TimelinePublishKey { get; set; }
        public DateTimeOffset StartTime => ActivityReportActivity.StartTime;
        public DateTimeOffset EndTime => ActivityReportActivity.EndTime;
    }
}
