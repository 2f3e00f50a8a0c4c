/*
 * Reads the report folders of a timeline from the activity report database, queried by the
 * timeline's publish key. When waitForReport is true, both overloads first await
 * TimelineEntityService.WaitForActivityReportAsync. The first overload passes null as the folder
 * id filter, and the second passes the given ids.
 */
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.TimelineEntities
{
   public class FolderReader
   {
      private readonly TimelineEntityService _timelineEntityService;
      private readonly IActivityReportDatabase _activityReportDatabase;

      public FolderReader(TimelineEntityService timelineEntityService, IActivityReportDatabase activityReportDatabase)
      {
         _timelineEntityService = timelineEntityService;
         _activityReportDatabase = activityReportDatabase;
      }

      public async Task<ReportFolder[]> GetFoldersAsync(Timeline timeline, bool waitForReport, CancellationToken cancellationToken)
      {
         if (waitForReport)
         {
            await _timelineEntityService.WaitForActivityReportAsync(timeline, cancellationToken).ConfigureAwait(false);
         }
         // The query result is copied into an array.
         return (await _activityReportDatabase.EntityReportDatabase.GetFoldersAsync(timeline.PublishKey, null, cancellationToken).ConfigureAwait(false)).ToArray();
      }

      /// <summary>
      /// Differs from the overload above only in passing folderIds. Without waitForReport, the
      /// report is read as it currently stands.
      /// </summary>
      public async Task<ReportFolder[]> GetFoldersAsync(Timeline timeline, int[] folderIds, bool waitForReport, CancellationToken cancellationToken)
      {
         if (waitForReport)
         {
            await _timelineEntityService.WaitForActivityReportAsync(timeline, cancellationToken).ConfigureAwait(false);
         }
         return (await _activityReportDatabase.EntityReportDatabase.GetFoldersAsync(timeline.PublishKey, folderIds, cancellationToken).ConfigureAwait(false)).ToArray();
      }
   }
}
