using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Reporting
{
    /// <summary>
    /// Builds one kind of report from timelines' changes.
    /// </summary>
    public interface IReportGenerator
    {
        bool IsTimelineValid(Timeline timeline);

        /// <summary>
        /// True when the report must be updated even without new changes, e.g. when the
        /// timeline itself changed.
        /// </summary>
        Task<bool> DoesTimelineRequireUpdateAsync(Report report, Timeline timeline, CancellationToken cancellationToken);

        Task<Report[]> GetReportsAsync(CancellationToken cancellationToken);

        Task<Report> GetReportAsync(string timelinePublishKey, CancellationToken cancellationToken);

        Task BeforeUpdateReportsAsync(CancellationToken cancellationToken);

        Task BeforeDeleteAllReportsAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Applies the changes that follow the report's position and returns the report as saved.
        /// </summary>
        Task<Report> UpdateReportAsync(Report report, Timeline timeline, Change[] changes, CancellationToken cancellationToken);

        Task DeleteReportAsync(string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken);

        Task CollectGarbageAsync(CancellationToken cancellationToken);

        void ClearCache();
    }
}
