/*
 * Pairs a time key, made of a time part and a common id, with a total in seconds.
 */
namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    internal class ActivityReportTime
    {
        public ActivityReportTimeKey Key { get; }
        public int TotalSeconds { get; }

        public ActivityReportTime(ActivityReportTimeKey key, int totalSeconds)
        {
            Key = key;
            TotalSeconds = totalSeconds;
        }
    }
}
