using System;
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    /// <summary>
    /// How one group time table keys its rows. The Day table keeps each hour; the Year table keeps
    /// the hour of the day per year (at January 1) and the day of the week, since the hour alone no
    /// longer tells it.
    /// </summary>
    public class ActivityReportTimeTableRule
    {
        public ActivityReportTimeTableRule(ActivityReportTimeGrouping timeGrouping)
        {
            TimeGrouping = timeGrouping;
        }

        public ActivityReportTimeGrouping TimeGrouping { get; }

        public bool ContainsDayOfWeekColumn => TimeGrouping == ActivityReportTimeGrouping.Year;

        public ActivityReportTimePart GetTimePart(Hour hour)
        {
            var start = hour.StartDateTime;
            return TimeGrouping == ActivityReportTimeGrouping.Day
                ? new ActivityReportTimePart(start, null)
                : new ActivityReportTimePart(new DateTime(start.Year, 1, 1, start.Hour, 0, 0, DateTimeKind.Unspecified), (int)start.DayOfWeek);
        }
    }
}
