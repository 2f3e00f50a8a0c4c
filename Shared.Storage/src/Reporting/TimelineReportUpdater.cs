using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Reporting
{
    /// <summary>
    /// Keeps one timeline's report of one generator up to date. The report and the generator's
    /// subscription to the timeline move together: both stand at the last change the report took.
    /// </summary>
    public class TimelineReportUpdater : IDisposable
    {
        /// <summary>
        /// A report this close to its timeline counts as real time.
        /// </summary>
        private const int RealTimeBacklog = 100;

        private readonly ITimelineService _timelineService;
        private readonly ITimelineCache _timelineCache;
        private readonly IReportGenerator _reportGenerator;
        private readonly string _timelineKey;
        private TimelineSubscription _subscription;
        private Report _report;
        private RandomSequence _reportedTimelineTimestamp;

        public TimelineReportUpdater(ITimelineService timelineService, ITimelineCache timelineCache, IReportGenerator reportGenerator,
            string timelineKey, string timelinePublishKey, TimelineSubscription subscription, Report report, CancellationToken cancellationToken)
        {
            _timelineService = timelineService;
            _timelineCache = timelineCache;
            _reportGenerator = reportGenerator;
            _timelineKey = timelineKey;
            TimelinePublishKey = timelinePublishKey;
            _subscription = subscription;
            _report = report;
            Timeline = timelineCache.Get(timelineKey);
        }

        public string TimelinePublishKey { get; }

        public Timeline Timeline { get; private set; }

        /// <summary>
        /// The report and the subscription agree, and the report is not ahead of its timeline.
        /// </summary>
        public bool IsValid =>
            (_report == null && _subscription == null)
            || (_report != null && _subscription != null
                && Equals(_report.SubscriptionPosition, _subscription.Position)
                && (_report.SubscriptionPosition?.Sequence ?? 0) <= (Timeline?.GetLastChangeId()?.Sequence ?? 0));

        /// <summary>
        /// The timeline moved on since the report last took it in.
        /// </summary>
        public bool HasChanges => Timeline != null && !Equals(Timeline.Timestamp, _reportedTimelineTimestamp);

        public bool IsRealTime => Backlog <= RealTimeBacklog;

        private int Backlog => (Timeline?.GetLastChangeId()?.Sequence ?? 0) - (_report?.SubscriptionPosition?.Sequence ?? 0);

        /// <summary>
        /// A null key refreshes the timeline state whatever timeline changed.
        /// </summary>
        public void OnTimelineCacheUpdated(string timelineKey)
        {
            if (timelineKey == null || timelineKey == _timelineKey)
            {
                Timeline = _timelineCache.Get(_timelineKey);
            }
        }

        /// <summary>
        /// Takes in up to maxChangeCount changes that follow the report, and the timeline's own
        /// values. False when there was nothing to do.
        /// </summary>
        public async Task<bool> UpdateAsync(bool isRealTime, int maxChangeCount, CancellationToken cancellationToken)
        {
            var timeline = Timeline;
            if (timeline == null)
                return false;

            try
            {
                var report = _report ?? new Report
                {
                    ReportName = ReportNames.Get(_reportGenerator),
                    TimelinePublishKey = TimelinePublishKey,
                    TimelineKey = _timelineKey,
                    SubscriptionKey = ReportNames.GetPublicName(_reportGenerator)
                };
                var fromSequence = (report.SubscriptionPosition?.Sequence ?? 0) + 1;
                var toSequence = timeline.GetLastChangeId()?.Sequence ?? 0;
                var changes = new Change[0];
                if (toSequence >= fromSequence)
                {
                    var timelineChanges = await _timelineService.GetChangesAsync(_timelineKey, fromSequence, toSequence, maxChangeCount, cancellationToken).ConfigureAwait(false);
                    changes = timelineChanges.Changes;
                    timeline = timelineChanges.Timeline;
                }

                if (!changes.Any() && _report != null && !await _reportGenerator.DoesTimelineRequireUpdateAsync(_report, timeline, cancellationToken).ConfigureAwait(false))
                {
                    _reportedTimelineTimestamp = timeline.Timestamp;
                    return false;
                }

                _report = await _reportGenerator.UpdateReportAsync(report, timeline, changes, cancellationToken).ConfigureAwait(false);
                _subscription = await _timelineService.SaveSubscriptionAsync(new TimelineSubscription
                {
                    SubscriberName = ReportNames.GetPublicName(_reportGenerator),
                    TimelinePublishKey = TimelinePublishKey,
                    Position = _report.SubscriptionPosition,
                    Timestamp = _subscription?.Timestamp
                }, cancellationToken).ConfigureAwait(false);
                if (Equals(_report.SubscriptionPosition, timeline.GetLastChangeId()))
                    _reportedTimelineTimestamp = timeline.Timestamp;
                return true;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                throw new TimelineReportException(this, $"Report of timeline '{_timelineKey}' not updated.", ex);
            }
        }

        /// <summary>
        /// Drops a report and subscription that disagree, so the report is built again from the
        /// timeline's first change.
        /// </summary>
        public async Task<bool> RepairAsync(CancellationToken cancellationToken)
        {
            try
            {
                await DeleteReportAndSubscriptionAsync(cancellationToken).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                throw new TimelineReportException(this, $"Report of timeline '{_timelineKey}' not repaired.", ex);
            }
        }

        public async Task DeleteReportAndSubscriptionAsync(CancellationToken cancellationToken)
        {
            var report = _report ?? await _reportGenerator.GetReportAsync(TimelinePublishKey, cancellationToken).ConfigureAwait(false);
            if (report != null)
                await _reportGenerator.DeleteReportAsync(TimelinePublishKey, report.Timestamp, cancellationToken).ConfigureAwait(false);
            await _timelineService.DeleteSubscriptionAsync(ReportNames.GetPublicName(_reportGenerator), TimelinePublishKey, cancellationToken).ConfigureAwait(false);
            _report = null;
            _subscription = null;
            _reportedTimelineTimestamp = null;
        }

        public void Dispose()
        {
        }
    }
}
