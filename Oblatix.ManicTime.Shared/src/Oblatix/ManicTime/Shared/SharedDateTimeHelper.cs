using System;
using System.Collections.Generic;

namespace Oblatix.ManicTime.Shared
{
    public static class SharedDateTimeHelper
    {
        /// <summary>
        /// The hour the time falls in.
        /// </summary>
        public static Hour StartHour(this DateTime dateTime) => new Hour(dateTime);

        /// <summary>
        /// The hour an interval ending at this time ends in: the end itself is not included, so
        /// an end on the hour gives the hour before.
        /// </summary>
        public static Hour EndHour(this DateTime dateTime)
        {
            var hour = new Hour(dateTime);
            return hour.StartDateTime == dateTime && dateTime > DateTime.MinValue ? new Hour(dateTime.AddHours(-1)) : hour;
        }

        /// <summary>
        /// The hours from first to last, both included; none when last is before first.
        /// </summary>
        public static IEnumerable<Hour> Through(this Hour first, Hour last)
        {
            for (var start = first.StartDateTime; start <= last.StartDateTime; start = start.AddHours(1))
            {
                yield return new Hour(start);
            }
        }

        /// <summary>
        /// How much of the interval from start to end lies in the hour.
        /// </summary>
        public static TimeSpan GetDuration(this Hour hour, DateTime start, DateTime end)
        {
            var from = start > hour.StartDateTime ? start : hour.StartDateTime;
            var to = end < hour.EndDateTime ? end : hour.EndDateTime;
            return to > from ? to - from : TimeSpan.Zero;
        }

        /// <summary>
        /// A local time with the offset that its UTC time gives.
        /// </summary>
        public static DateTimeOffset CreateDateTimeOffset(DateTime localTime, DateTime utcTime)
        {
            return new DateTimeOffset(DateTime.SpecifyKind(localTime, DateTimeKind.Unspecified), localTime - utcTime);
        }
    }
}
