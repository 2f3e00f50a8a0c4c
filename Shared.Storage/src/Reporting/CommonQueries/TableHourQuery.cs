/*
 * Hour range to query for one time grouping and hour sign. The grouping and sign form a
 * TableHourQueryKey, and either bound may be null.
 */
using Oblatix.ManicTime.Shared;
using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.Reporting.CommonQueries
{
    public class TableHourQuery
    {
        public TableHourQueryKey Key { get; }
        public Hour? From { get; }
        public Hour? To { get; }

        public TableHourQuery(ActivityReportTimeGrouping timeGrouping, string hourSign, Hour? from, Hour? to)
        {
            Key = new TableHourQueryKey(timeGrouping, hourSign);
            From = from;
            To = to;
        }
    }
}
