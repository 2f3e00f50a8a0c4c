/*
 * Reads one timeline's activities from the activity report, keyed by activity id. On request it
 * first waits for the report generator to take in the timeline's last change.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines;

namespace Shared.Storage.Reporting.ActivityReport.ActivityReader
{
    /// <summary>
    /// Reads activities from the activity report.
    /// </summary>
    public class ActivityReader : IActivityReader
    {
        private readonly IActivityReportDatabase _activityReportDatabase;
        private readonly ReportService _reportService;

        public ActivityReader(IActivityReportDatabase activityReportDatabase, ReportService reportService)
        {
            _activityReportDatabase = activityReportDatabase;
            _reportService = reportService;
        }

        public async Task<ActivityReaderResult> GetActivitiesAsync(Timeline timeline, DateTime from, DateTime to, bool waitForReport, CancellationToken cancellationToken)
        {
            // The wait targets the ActivityReportGenerator report for this publish key, at the
            // timeline's last change id, and is given five seconds.
            if (waitForReport)
                await _reportService.WaitForReportAsync(ReportNames.Get<ActivityReportGenerator>(), timeline.PublishKey, timeline.GetLastChangeId(), TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
            var activities = await _activityReportDatabase.GetActivitiesAsync(new[] { timeline.PublishKey }, from, to, cancellationToken).ConfigureAwait(false);
            // A key missing from the result gives an empty dictionary. ToDictionary throws if two
            // activities share an ActivityId.
            return new ActivityReaderResult((activities.TryGetValue(timeline.PublishKey, out var found) ? found : new ActivityReportActivity[0]).ToDictionary(a => a.ActivityId));
        }
    }
}
