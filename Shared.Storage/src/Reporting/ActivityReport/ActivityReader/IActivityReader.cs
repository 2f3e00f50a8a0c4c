using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines;

namespace Shared.Storage.Reporting.ActivityReport.ActivityReader
{
    public interface IActivityReader
    {
        /// <summary>
        /// The timeline's activities that overlap the local times from and to; with
        /// waitForReport, once the report has taken in the timeline's last change.
        /// </summary>
        Task<ActivityReaderResult> GetActivitiesAsync(Timeline timeline, DateTime from, DateTime to, bool waitForReport, CancellationToken cancellationToken);
    }
}
