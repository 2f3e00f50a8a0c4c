/*
 * A device name and the timelines that GetDevicesAsync grouped under it.
 */
namespace Shared.Storage.Reporting.CommonQueries
{
    public class CommonReportDevice
    {
        public string DeviceName { get; set; }
        public CommonReportTimeline[] Timelines { get; set; }
    }
}
