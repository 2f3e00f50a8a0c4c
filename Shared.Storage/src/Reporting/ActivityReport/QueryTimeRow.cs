/*
 * One result row of a time query: total seconds for a common id, together with an optional publish
 * key, hour of day and date.
 */
using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    public class QueryTimeRow
    {
        public int CommonId { get; }
        public long TotalSeconds { get; }
        public string TimelinePublishKey { get; }
        public int? HourOfDay { get; }
        public DateTime? Date { get; }

        /// <summary>
        /// totalSeconds arrives as an int and widens to the long property.
        /// </summary>
        public QueryTimeRow(int commonId, int totalSeconds, string timelinePublishKey, int? hourOfDay, DateTime? date)
        {
            CommonId = commonId;
            TotalSeconds = totalSeconds;
            TimelinePublishKey = timelinePublishKey;
            HourOfDay = hourOfDay;
            Date = date;
        }
    }
}
