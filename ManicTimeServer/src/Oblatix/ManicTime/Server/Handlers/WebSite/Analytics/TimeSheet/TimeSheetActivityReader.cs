using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.TimeSheet;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Diagnostics;
using Shared.Storage.Users;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics.TimeSheet
{
    /// <summary>
    /// Reads a tag timeline's activities from the activity report as time-sheet activities, named
    /// by their tag combination, one piece per day they touch.
    /// </summary>
    public class TimeSheetActivityReader
    {
        private const int BatchSize = 1000;

        private readonly IActivityReportDatabase _activityReportDatabase;

        public TimeSheetActivityReader(IActivityReportDatabase activityReportDatabase)
        {
            _activityReportDatabase = activityReportDatabase;
        }

        /// <summary>
        /// The activities between from and to (local times of the days from and to, which are
        /// moved by shiftDayStart hours like the days are); with onlyBillable, the billable ones.
        /// </summary>
        public Task EnumerateActivitiesAsync(ServerUser user, Timeline timeline, TimelineEnvironment environment, DateTime from, DateTime to, bool onlyBillable, int shiftDayStart, Action<TimeSheetActivity> onActivity, CancellationToken cancellationToken)
        {
            var fromTime = from.AddHours(shiftDayStart);
            var toTime = to.AddHours(shiftDayStart);
            return _activityReportDatabase.EnumerateActivitiesAsync(timeline.PublishKey, fromTime, toTime, BatchSize, (activities, ct) =>
            {
                foreach (var activity in activities)
                {
                    if (onlyBillable && activity.IsBillable != true)
                        continue;
                    var start = activity.StartTime.DateTime < fromTime ? new DateTimeOffset(fromTime, activity.StartTime.Offset) : activity.StartTime;
                    var end = activity.EndTime.DateTime > toTime ? new DateTimeOffset(toTime, activity.EndTime.Offset) : activity.EndTime;
                    while (start < end)
                    {
                        var day = new Date(start.DateTime.AddHours(-shiftDayStart));
                        var dayEnd = new DateTimeOffset(day.EndDateTime().AddHours(shiftDayStart), start.Offset);
                        var pieceEnd = end < dayEnd ? end : dayEnd;
                        onActivity(new TimeSheetActivity(activity.Name, activity.Notes, start, pieceEnd, day));
                        start = pieceEnd;
                    }
                }
                return Task.CompletedTask;
            }, true, cancellationToken);
        }
    }
}
