/*
 * Covers the reporting period helpers and the time-sheet tree. ReportingDateHelper and
 * TotalsColumnGenerator should turn a date range into period start dates that begin on the first
 * day of a week, month or year. TimeSheetTreeBuilder takes activities, totals them per tag
 * combination in those columns and returns a totals node followed by one node per combination.
 * Each node can also give the notes of a time window.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics.TimeSheet;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.TimeSheet;
using Shared.Storage.Reporting.ReportQueries;
using Xunit;

namespace ManicTimeServer.Tests.SharedReports
{
    public class PeriodAndTreeTests
    {
        [Fact]
        public void PeriodsStartOnTheFirstDayOfTheirWeekMonthOrYearAndCoverTheWholeRange()
        {
            string[] Starts(DayOfWeek firstDay, string from, string to, GroupByTime by) =>
                new ReportingDateHelper(firstDay).GetStartDates(Day(from), Day(to), by).Select(d => d.ToString()).ToArray();

            // 2024-06-01 is a Saturday, so its Monday week starts 05-27. 06-10 is itself a Monday
            // and starts a third week.
            Assert.Equal(new[] { "2024-05-27", "2024-06-03", "2024-06-10" }, Starts(DayOfWeek.Monday, "2024-06-01", "2024-06-10", GroupByTime.Week));
            Assert.Equal(new[] { "2024-05-26", "2024-06-02", "2024-06-09" }, Starts(DayOfWeek.Sunday, "2024-06-01", "2024-06-10", GroupByTime.Week));
            // The range start is moved back to the first of its month, and 03-01 starts a month of
            // its own.
            Assert.Equal(new[] { "2024-01-01", "2024-02-01", "2024-03-01" }, Starts(DayOfWeek.Monday, "2024-01-31", "2024-03-01", GroupByTime.Month));
            Assert.Equal(new[] { "2023-01-01", "2024-01-01" }, Starts(DayOfWeek.Monday, "2023-12-31", "2024-01-01", GroupByTime.Year));
            Assert.Equal(new[] { "2024-06-01", "2024-06-02" }, Starts(DayOfWeek.Monday, "2024-06-01", "2024-06-02", GroupByTime.Day));

            var weeks = new TotalsColumnGenerator(DayOfWeek.Monday, TotalType.Week, new DateTime(2024, 6, 1), new DateTime(2024, 6, 10), null);
            Assert.Equal(new[] { new DateTime(2024, 5, 27), new DateTime(2024, 6, 3), new DateTime(2024, 6, 10) }, weeks.Columns);
            // Sunday 06-09 belongs to the week starting 06-03, the second column.
            Assert.Equal(1, weeks.GetColumnIndex(Day("2024-06-09")));
            var none = new TotalsColumnGenerator(DayOfWeek.Monday, TotalType.None, new DateTime(2024, 6, 1), new DateTime(2024, 6, 10), null);
            // With no totals there is a single column, and every date maps to it.
            Assert.Equal(new[] { DateTime.MinValue }, none.Columns);
            Assert.Equal(0, none.GetColumnIndex(Day("2030-01-01")));
        }

        [Fact]
        public void TheTreeTotalsEachCombinationPerDayColumnAndGivesTheNotesOfARange()
        {
            var columns = new TotalsColumnGenerator(DayOfWeek.Monday, TotalType.Day, new DateTime(2024, 6, 1), new DateTime(2024, 6, 3), null);
            // Only the TagNames column is used, so nodes are grouped by tag combination; the
            // columns are the days 06-01, 06-02 and 06-03.
            var builder = new TimeSheetTreeBuilder(ColumnOptions.Columns.Where(c => c.ColumnType == ColumnType.TagNames), true, columns);
            builder.AddActivitiy(Activity("Project A", "spec", "2024-06-01", 9, 60));
            builder.AddActivitiy(Activity("Project B", null, "2024-06-01", 10, 120));
            builder.AddActivitiy(Activity("Project A", "review", "2024-06-02", 9, 30));
            // With days starting at 04:00, 02:00 on the 3rd counts toward the 2nd.
            builder.AddActivitiy(Activity("Project A", "late", "2024-06-03", 2, 60, "2024-06-02"));
            // 06-04 is past the last column, so this activity adds to no total.
            builder.AddActivitiy(Activity("Project A", "outside", "2024-06-04", 9, 60));
            // The rounding passed here leaves the totals at their exact seconds.
            builder.UpdateRoundedTotals(new TimeSheetRounding(false, 0, RoundingOption.RoundTime, false));

            var nodes = builder.GetTreeList();

            Assert.True(nodes[0].IsTotalsNode);
            // Day 1 has 60 + 120 minutes (10800 s), day 2 has 30 + 60 minutes (5400 s) including
            // the late one, and day 3 has nothing.
            Assert.Equal(new double[] { 10800, 5400, 0 }, nodes[0].RoundedPartialTotals);
            Assert.Equal(new[] { "Project A", "Project B" }, nodes.Skip(1).Select(n => TagNode.GetDisplayName(n, null)));
            // Project A has 60 minutes on day 1, and the review plus the late hour, 90 minutes, on
            // day 2.
            Assert.Equal(new double[] { 3600, 5400, 0 }, nodes[1].RoundedPartialTotals);
            // Windows are clock times of the server's zone, as the controller builds them.
            Assert.Equal("review; late", nodes[1].GetCommentsInRange(new DateTime(2024, 6, 2, 4, 0, 0), new DateTime(2024, 6, 3, 4, 0, 0)));
            Assert.Equal("spec", nodes[1].GetCommentsInRange(DateTimeOffset.MinValue, new DateTime(2024, 6, 2, 4, 0, 0)));
            // Project B has no notes, so the result is an empty string; a null end leaves the
            // window open.
            Assert.Equal("", nodes[2].GetCommentsInRange(DateTimeOffset.MinValue, null));
            // With no activities the list is empty; no totals node appears either.
            Assert.Empty(new TimeSheetTreeBuilder(ColumnOptions.Columns, true, columns).GetTreeList());
        }

        private static Date Day(string text) => new Date(DateTime.Parse(text));

        /// <summary>
        /// Every test time carries a fixed +02:00 offset.
        /// </summary>
        private static DateTimeOffset At(string day, int hour) => new DateTimeOffset(DateTime.Parse(day).AddHours(hour), TimeSpan.FromHours(2));

        /// <summary>
        /// countsToward is the day the time is credited to, and it defaults to the activity's own
        /// day.
        /// </summary>
        private static TimeSheetActivity Activity(string tags, string notes, string day, int hour, int minutes, string countsToward = null) =>
            new TimeSheetActivity(tags, notes, At(day, hour), At(day, hour).AddMinutes(minutes), Day(countsToward ?? day));
    }
}
