/*
 * Immutable pair of per-hour time delta arrays, one for groups and one for group lists, both fixed
 * at construction.
 */
namespace Shared.Storage.Reporting.ActivityReport
{
    internal class TimeDeltas
    {
        public TimeDeltas(ActivityReportTimeDelta[] groupTimeDeltas, ActivityReportTimeDelta[] groupListTimeDeltas)
        {
            GroupTimeDeltas = groupTimeDeltas;
            GroupListTimeDeltas = groupListTimeDeltas;
        }

        public ActivityReportTimeDelta[] GroupTimeDeltas { get; }
        public ActivityReportTimeDelta[] GroupListTimeDeltas { get; }
    }
}
