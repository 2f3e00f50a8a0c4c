using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Reporting.ReportQueries
{
    /// <summary>
    /// Time buckets of reports: a day, a week starting on the first day of week, a month or a year.
    /// </summary>
    public class ReportingDateHelper
    {
        private readonly DayOfWeek _firstDayOfWeek;

        public ReportingDateHelper(DayOfWeek firstDayOfWeek)
        {
            _firstDayOfWeek = firstDayOfWeek;
        }

        /// <summary>
        /// The first day of the bucket the date falls in: the date itself, the first day of week
        /// on or before it, the 1st of its month or January 1st of its year.
        /// </summary>
        public Date GetStartDate(Date date, GroupByTime groupByTime)
        {
            var day = date.StartDateTime();
            switch (groupByTime)
            {
                case GroupByTime.Day:
                    return date;
                case GroupByTime.Week:
                    return new Date(day.AddDays(-(((int)day.DayOfWeek - (int)_firstDayOfWeek + 7) % 7)));
                case GroupByTime.Month:
                    return new Date(new DateTime(day.Year, day.Month, 1));
                case GroupByTime.Year:
                    return new Date(new DateTime(day.Year, 1, 1));
                default:
                    throw new ArgumentOutOfRangeException(nameof(groupByTime), groupByTime, null);
            }
        }

        /// <summary>
        /// The start dates of the buckets that cover from..to, both included, in order; none when
        /// to is before from. The first may lie before from: weeks from Saturday 2024-06-01
        /// starting on Monday begin with 2024-05-27.
        /// </summary>
        public IEnumerable<Date> GetStartDates(Date from, Date to, GroupByTime groupByTime)
        {
            var days = Math.Max(0, (int)(to.StartDateTime() - from.StartDateTime()).TotalDays + 1);
            return Enumerable.Range(0, days)
                .Select(i => GetStartDate(new Date(from.StartDateTime().AddDays(i)), groupByTime))
                .Distinct();
        }
    }
}
