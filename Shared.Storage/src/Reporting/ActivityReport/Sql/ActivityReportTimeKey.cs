/*
 * Value-equality key of a time part and a common id for use in dictionaries; the time part is
 * compared through its own Equals.
 */
namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public class ActivityReportTimeKey
    {
        public ActivityReportTimePart TimePart { get; }
        public int CommonId { get; }

        public ActivityReportTimeKey(ActivityReportTimePart timePart, int commonId)
        {
            TimePart = timePart;
            CommonId = commonId;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ActivityReportTimeKey);
        }

        protected bool Equals(ActivityReportTimeKey other)
        {
            return other != null
                   && Equals(TimePart, other.TimePart)
                   && CommonId == other.CommonId;
        }

        public override int GetHashCode()
        {
            // A null time part hashes as 0; its hash is multiplied by 397 and then XORed with
            // CommonId, so equal keys always hash equally.
            return (TimePart?.GetHashCode() ?? 0) * 397 ^ CommonId;
        }
    }
}
