/*
 * Builds an upper-case key by cutting the value with Left(400) and upper-casing the result with
 * invariant culture.
 */
using Oblatix.ManicTime.Shared.Helpers;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public static class ActivityReportStringExtensions
    {
        public static string ToUpperKey(this string value)
        {
            return value.Left(400).ToUpperInvariant();
        }
    }
}
