using System;
using Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;

namespace Oblatix.ManicTime.Shared.TimeSheet
{
    /// <summary>
    /// A tagged activity as a time sheet counts it.
    /// </summary>
    public class TimeSheetActivity : IParsableActivity
    {
        public TimeSheetActivity(string tagCombination, string notes, DateTimeOffset startTime, DateTimeOffset endTime, Date day)
        {
            TagCombination = tagCombination;
            Notes = notes;
            StartTime = startTime;
            EndTime = endTime;
            Day = day;
        }

        /// <summary>
        /// The tags joined by ", ", e.g. "Project A, billable".
        /// </summary>
        public string TagCombination { get; }

        public string Notes { get; }

        public DateTimeOffset StartTime { get; }

        public DateTimeOffset EndTime { get; }

        /// <summary>
        /// The day the activity counts toward once days start shiftDayStart hours after midnight:
        /// with a 4 hour shift, 02:00 on the 2nd counts toward the 1st. An activity that crosses a
        /// day start is given as one activity per day.
        /// </summary>
        public Date Day { get; }
    }
}
