/*
 * Carries one report group's id, group type number, key, key hash and display name as plain
 * settable values.
 */
namespace Shared.Storage.Reporting.ActivityReport
{
    public class ActivityReportGroup
    {
        public int GroupId { get; set; }
        public int ReportGroupType { get; set; }
        public string KeyHash { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
    }
}
