/*
 * Mutable row view of a group list within a report, holding its ids, name, notes and change
 * sequence; the constructor sets them all and they stay writable afterwards.
 */
namespace Shared.Storage.Reporting.ActivityReport
{
    public class RecentGroupListDbView
    {
        public RecentGroupListDbView(int reportId, int groupListId, string name, string notes, int changeSequence)
        {
            ReportId = reportId;
            GroupListId = groupListId;
            Name = name;
            Notes = notes;
            ChangeSequence = changeSequence;
        }

        public int ReportId { get; set; }
        public int GroupListId { get; set; }
        public string Name { get; set; }
        public string Notes { get; set; }
        public int ChangeSequence { get; set; }
    }
}
