/*
 * One timeline included in a report query; CommonReportQuery collects publish keys from
 * TimelinePublishKey.
 */
namespace Shared.Storage.Reporting.CommonQueries
{
    public class CommonReportTimeline
    {
        public string TimelineKey { get; set; }
        public string TimelinePublishKey { get; set; }
        public string DeviceName { get; set; }
        public string SchemaName { get; set; }
        public CommonReportUser Owner { get; set; }
        public string EnvironmentId { get; set; }
    }
}
