using System;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Reporting.ReportQueries;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics.TimeSheet
{
    /// <summary>
    /// The total columns of a time sheet: the start of each period covering from..to, as
    /// ReportingDateHelper gives them, so they match the tag report's columns. TotalType None
    /// gives one DateTime.MinValue column, meaning no lower bound. Days of week, when given,
    /// keep only those days' columns (daily totals only).
    /// </summary>
    public class TotalsColumnGenerator
    {
        private readonly ReportingDateHelper _dateHelper;
        private readonly TotalType _totalType;

        public TotalsColumnGenerator(DayOfWeek firstDayOfWeek, TotalType totalType, DateTime from, DateTime to, DayOfWeek[] daysOfWeek)
        {
            _dateHelper = new ReportingDateHelper(firstDayOfWeek);
            _totalType = totalType;
            Columns = totalType == TotalType.None
                ? new[] { DateTime.MinValue }
                : _dateHelper.GetStartDates(new Date(from), new Date(to), GetGroupByTime(totalType))
                    .Select(d => d.StartDateTime())
                    .Where(d => totalType != TotalType.Day || daysOfWeek == null || daysOfWeek.Contains(d.DayOfWeek))
                    .ToArray();
        }

        public DateTime[] Columns { get; }

        public int ColumnsCount => Columns.Length;

        /// <summary>
        /// The index of the column a day counts toward, or -1 when no column holds it.
        /// </summary>
        public int GetColumnIndex(Date day)
        {
            return _totalType == TotalType.None ? 0 : Array.IndexOf(Columns, _dateHelper.GetStartDate(day, GetGroupByTime(_totalType)).StartDateTime());
        }

        private static GroupByTime GetGroupByTime(TotalType totalType)
        {
            return Enum.Parse<GroupByTime>(totalType.ToString());
        }
    }
}
