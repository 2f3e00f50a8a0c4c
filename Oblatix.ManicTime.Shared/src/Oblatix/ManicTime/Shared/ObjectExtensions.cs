/*
 * Extension methods turn raw column values into typed ones through Convert with the invariant
 * culture, so number and date text reads the same on any machine. The nullable forms test IsNull
 * first and only then call the plain converters, so DBNull or null gives null and not a cast
 * error.
 */
using System;
using System.Globalization;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// Conversions of values read from a database. They convert rather than unbox, because each
    /// provider returns its own types (SQLite gives Int64 and text dates), and treat DBNull as null.
    /// </summary>
    public static class ObjectExtensions
    {
        public static bool IsNull(this object value)
        {
            return value == null || value is DBNull;
        }

        public static int AsInt32(this object value)
        {
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public static int? AsNullableInt32(this object value)
        {
            return value.IsNull() ? (int?)null : value.AsInt32();
        }

        public static long AsInt64(this object value)
        {
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        public static long? AsNullableInt64(this object value)
        {
            return value.IsNull() ? (long?)null : value.AsInt64();
        }

        public static byte AsByte(this object value)
        {
            return Convert.ToByte(value, CultureInfo.InvariantCulture);
        }

        public static bool? AsNullableBoolean(this object value)
        {
            // A string goes straight to Convert.ToBoolean, which accepts only "True" or "False" in
            // any case. Any other value is widened to Int64 first, so 0 gives false and 1 or any
            // other nonzero number gives true.
            return value.IsNull() ? (bool?)null : Convert.ToBoolean(value is string ? value : value.AsInt64(), CultureInfo.InvariantCulture);
        }

        public static string AsString(this object value)
        {
            return value.IsNull() ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static DateTime AsDateTime(this object value)
        {
            return value is string text
                ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.None)
                : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
        }

        public static DateTime AsUtcDateTime(this object value)
        {
            // SpecifyKind only relabels the value and does not shift the clock, so the stored time
            // must already be UTC.
            return DateTime.SpecifyKind(value.AsDateTime(), DateTimeKind.Utc);
        }
    }
}
