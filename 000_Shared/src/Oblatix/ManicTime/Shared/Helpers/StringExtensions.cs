using System;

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
    }
}
