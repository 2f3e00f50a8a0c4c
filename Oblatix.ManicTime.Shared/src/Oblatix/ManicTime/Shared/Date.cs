/*
 * A calendar day held as its midnight, compared and hashed by that midnight alone, with an
 * end-exclusive range from StartDateTime to EndDateTime.
 */
using System;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// A calendar day. It starts at midnight and ends at the next midnight.
    /// </summary>
    public readonly struct Date : IEquatable<Date>
    {
        private readonly DateTime _day;

        public Date(DateTime dateTime)
        {
            // Keeps the day as written in the value, without any zone conversion: 2024-06-01 23:30
            // UTC becomes 2024-06-01 00:00 of kind Unspecified.
            _day = DateTime.SpecifyKind(dateTime.Date, DateTimeKind.Unspecified);
        }

        public DateTime StartDateTime() => _day;

        public DateTime EndDateTime() => _day.AddDays(1);

        public bool Equals(Date other) => _day == other._day;

        public override bool Equals(object obj) => obj is Date other && Equals(other);

        public override int GetHashCode() => _day.GetHashCode();

        public static bool operator ==(Date left, Date right) => left.Equals(right);

        public static bool operator !=(Date left, Date right) => !left.Equals(right);

        public override string ToString() => _day.ToString("yyyy-MM-dd");
    }
}
