/*
 * Value-equality time slot made of an hour and an optional day of week, so two equal hours with
 * different or missing day values are distinct keys.
 */
using System;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public class ActivityReportTimePart
    {
        public DateTime Hour { get; }
        public int? DayOfWeek { get; }

        public ActivityReportTimePart(DateTime hour, int? dayOfWeek)
        {
            Hour = hour;
            DayOfWeek = dayOfWeek;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ActivityReportTimePart);
        }

        protected bool Equals(ActivityReportTimePart other)
        {
            // Nullable comparison: two nulls are equal, while a null and a number are not.
            return other != null
                   && Hour == other.Hour
                   && DayOfWeek == other.DayOfWeek;
        }

        public override int GetHashCode()
        {
            // A null DayOfWeek hashes as 0, matching how Equals treats two nulls as equal.
            return Hour.GetHashCode() * 397 ^ DayOfWeek.GetHashCode();
        }
    }
}
