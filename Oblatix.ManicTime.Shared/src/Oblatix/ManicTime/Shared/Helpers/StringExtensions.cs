using System;
using System.Globalization;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class StringExtensions
    {
        public static bool EqualsIgnoringCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The value without the given ending; unchanged when it does not end with it.
        /// </summary>
        public static string RemoveEnd(this string value, string end)
        {
            return value.EndsWith(end, StringComparison.Ordinal) ? value.Substring(0, value.Length - end.Length) : value;
        }

        /// <summary>
        /// The first length characters, or the whole text when it is shorter.
        /// </summary>
        public static string Left(this string value, int length)
        {
            return value.Length <= length ? value : value.Substring(0, length);
        }

        /// <summary>
        /// The date written as yyyy-MM-dd, e.g. "2024-06-01"; any other text throws a
        /// FormatException.
        /// </summary>
        public static Date ToDate(this string text)
        {
            return new Date(DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
    }
}
