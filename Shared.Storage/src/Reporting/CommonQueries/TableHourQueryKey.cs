/*
 * Value key that combines a time grouping with an hour sign. Equality and hashing both use the two
 * fields, so equal keys find the same dictionary or set entry.
 */
using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.Reporting.CommonQueries
{
    public class TableHourQueryKey
    {
        public const string NoSign = "";
        public const string MinusSign = "-";

        public ActivityReportTimeGrouping TimeGrouping { get; }
        public string HourSign { get; }

        public TableHourQueryKey(ActivityReportTimeGrouping timeGrouping, string hourSign)
        {
            TimeGrouping = timeGrouping;
            HourSign = hourSign;
        }

        protected bool Equals(TableHourQueryKey other)
        {
            // A null other is unequal; HourSign is compared ordinally, and two null signs count as
            // equal.
            return other != null && TimeGrouping == other.TimeGrouping && string.Equals(HourSign, other.HourSign);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Multiplies the grouping by 397 and XORs in the sign's hash; unchecked lets the
                // product wrap instead of throwing.
                return ((int)TimeGrouping * 397) ^ (HourSign != null ? HourSign.GetHashCode() : 0);
            }
        }

        public override bool Equals(object obj)
        {
            // Anything that is not a TableHourQueryKey becomes null through the cast and compares
            // unequal.
            return Equals(obj as TableHourQueryKey);
        }
    }
}
