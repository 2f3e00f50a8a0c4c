using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;

namespace Shared.Storage.Reporting
{
    /// <summary>
    /// The reports of one generator with the timelines, folders, groups and group lists they
    /// hold, by timeline publish key.
    /// </summary>
    public interface IEntityReportDatabase
    {
        Task<Report[]> GetReportsAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Null when the timeline has no report.
        /// </summary>
        Task<Report> GetReportAsync(string timelinePublishKey, CancellationToken cancellationToken);

        /// <summary>
        /// Marks the report for deletion when its stamp is still the given one; garbage
        /// collection removes its rows later.
        /// </summary>
        Task DeleteReportAsync(string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken);

        /// <summary>
        /// Null when the report has no timeline row.
        /// </summary>
        Task<ReportTimeline> GetTimelineAsync(Report report, CancellationToken cancellationToken);

        /// <summary>
        /// The folders with the given ids, or all when ids is null.
        /// </summary>
        Task<ReportFolder[]> GetFoldersAsync(string timelinePublishKey, int[] folderIds, CancellationToken cancellationToken);

        Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, CancellationToken cancellationToken);

        Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken);

        /// <summary>
        /// The groups with the given keys, in any case.
        /// </summary>
        Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, string[] keys, CancellationToken cancellationToken);

        Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, CancellationToken cancellationToken);

        Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, int[] groupListIds, CancellationToken cancellationToken);

        Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, string[] keys, CancellationToken cancellationToken);

        Task<ReportGroupList[]> GetGroupListsContainingGroupIdsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken);
    }
}
