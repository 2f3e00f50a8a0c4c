/*
 * Holds the two time-table rules, one grouping by day and one by year, that the provider finds by
 * their time grouping.
 */
using System.Collections.Generic;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public static class ActivityReportTimeTableRules
    {
        public static IEnumerable<ActivityReportTimeTableRule> All { get; } = new[]
        {
            new ActivityReportTimeTableRule(ActivityReportTimeGrouping.Day),
            new ActivityReportTimeTableRule(ActivityReportTimeGrouping.Year)
        };
    }
}
