/*
 * Read-only row view giving the total seconds for one timeline publish key within one hour, with
 * all values set once in the constructor.
 */
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Reporting.ActivityReport
{
    public class TimelineHourDbView
    {
        public string TimelinePublishKey { get; }
        public Hour Hour { get; }
        public int TotalSeconds { get; }

        public TimelineHourDbView(string timelinePublishKey, Hour hour, int totalSeconds)
        {
            TimelinePublishKey = timelinePublishKey;
            Hour = hour;
            TotalSeconds = totalSeconds;
        }
    }
}
