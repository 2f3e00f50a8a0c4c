/*
 * Carries one report group list's id, group type number, key and display name, with no key hash.
 */
namespace Shared.Storage.Reporting.ActivityReport
{
    public class ActivityReportGroupList
    {
        public int GroupListId { get; set; }
        public int ReportGroupType { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
    }
}
