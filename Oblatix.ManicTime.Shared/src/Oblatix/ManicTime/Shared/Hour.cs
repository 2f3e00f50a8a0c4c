/*
 * An hour of the clock held as its start, compared and hashed by that start alone.
 */
using System;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// One hour of the clock, from its start to the start of the next.
    /// </summary>
    public readonly struct Hour : IEquatable<Hour>
    {
        public Hour(DateTime dateTime)
        {
            // Minutes, seconds and fractions are dropped and the kind is set to Unspecified:
            // 2024-06-01 14:37:12 becomes 14:00, with EndDateTime 15:00.
            StartDateTime = DateTime.SpecifyKind(new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, 0, 0), DateTimeKind.Unspecified);
        }

        public DateTime StartDateTime { get; }

        public DateTime EndDateTime => StartDateTime.AddHours(1);

        public bool Equals(Hour other) => StartDateTime == other.StartDateTime;

        public override bool Equals(object obj) => obj is Hour other && Equals(other);

        public override int GetHashCode() => StartDateTime.GetHashCode();

        public static bool operator ==(Hour left, Hour right) => left.Equals(right);

        public static bool operator !=(Hour left, Hour right) => !left.Equals(right);

        /// <summary>
        /// Writes, for example, 2024-06-01 14:00.
        /// </summary>
        public override string ToString() => StartDateTime.ToString("yyyy-MM-dd HH:00");
    }
}
