/*
 * Mutable record of a change in seconds for one entity and its common key within one hour.
 */
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Reporting.ActivityReport
{
    public class ActivityReportTimeDelta
    {
        public int EntityId { get; set; }
        public ActivityReportCommonKey CommonKey { get; set; }
        public Hour Hour { get; set; }
        public int DeltaSeconds { get; set; }
    }
}
