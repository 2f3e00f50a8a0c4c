/*
 * Read-only row view giving the total seconds for one common id on one day, with all values set
 * once in the constructor.
 */
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Reporting.ActivityReport
{
    public class TimelineDayDbView
    {
        public int CommonId { get; }
        public Date Day { get; }
        public int TotalSeconds { get; }

        public TimelineDayDbView(int commonId, Date day, int totalSeconds)
        {
            CommonId = commonId;
            Day = day;
            TotalSeconds = totalSeconds;
        }
    }
}
