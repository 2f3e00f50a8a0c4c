/*
 * Closed set of time columns that a report query can group by. The private constructor lets only
 * the nested classes derive, so a column is either a publish key, an hour of day with a shift
 * start, or a date of a given grouping with a week start and a shift start.
 */
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.Reporting.ActivityReport
{
    public class QueryTimeColumn
    {
        private QueryTimeColumn() { }

        public class TimelinePublishKey : QueryTimeColumn
        {
            public TimelinePublishKey() { }
        }

        public class HourOfDay : QueryTimeColumn
        {
            public HourOfDay(int shiftDayStart)
            {
                ShiftDayStart = shiftDayStart;
            }

            public int ShiftDayStart { get; }
        }

        public class Date : QueryTimeColumn
        {
            public Date(GroupByTime dateType, System.DayOfWeek firstDayOfWeek, int shiftDayStart)
            {
                DateType = dateType;
                FirstDayOfWeek = firstDayOfWeek;
                ShiftDayStart = shiftDayStart;
            }

            public GroupByTime DateType { get; }
            public System.DayOfWeek FirstDayOfWeek { get; }
            public int ShiftDayStart { get; }
        }
    }
}
