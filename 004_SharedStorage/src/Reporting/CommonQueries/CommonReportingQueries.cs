using System.Collections.Generic;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.Reporting.CommonQueries
{
    /// <summary>
    /// Queries that several reports share.
    /// </summary>
    public class CommonReportingQueries
    {
        /// <summary>
        /// The hour ranges of the time tables that cover the days from fromDate to toDate, both
        /// whole, each day starting shiftDayStart hours after midnight. The day table keeps every
        /// hour, so it can be filtered and grouped by date, hour and day of the week.
        /// </summary>
        public Dictionary<TableHourQueryKey, TableHourQuery[]> GetHourQueryByTable(Date fromDate, Date toDate, bool queryByDayOfWeek, int shiftDayStart)
        {
            var query = new TableHourQuery(ActivityReportTimeGrouping.Day, TableHourQueryKey.NoSign,
                new Hour(fromDate.StartDateTime().AddHours(shiftDayStart)),
                new Hour(toDate.EndDateTime().AddHours(shiftDayStart - 1)));
            return new Dictionary<TableHourQueryKey, TableHourQuery[]> { { query.Key, new[] { query } } };
        }
    }
}
