using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Teams;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.Diagnostics;
using Shared.Storage.Users.Caching;

namespace Shared.Storage.Reporting.CommonQueries
{
    /// <summary>
    /// Queries that several reports share: the timelines of the core store with their owners,
    /// devices and teams, and the time tables that cover a date range.
    /// </summary>
    public class CommonReportingQueries
    {
        private readonly ITimelineCache _timelineCache;
        private readonly UserCache _userCache;
        private readonly TeamCache _teamCache;
        private readonly TimelineEnvironmentCache _environmentCache;

        public CommonReportingQueries(ITimelineCache timelineCache, UserCache userCache, TeamCache teamCache, TimelineEnvironmentCache environmentCache)
        {
            _timelineCache = timelineCache;
            _userCache = userCache;
            _teamCache = teamCache;
            _environmentCache = environmentCache;
        }

        /// <summary>
        /// Every timeline of the core store; a device is named by its environment.
        /// </summary>
        public Task<CommonReportTimeline[]> GetAllTimelinesAsync(CancellationToken cancellationToken)
        {
            var users = _userCache.Users.ToDictionary(u => u.UserId);
            var environments = _environmentCache.Environments.ToDictionary(e => e.EnvironmentId);
            return Task.FromResult(_timelineCache.Timelines.Select(t => new CommonReportTimeline
            {
                TimelineKey = t.TimelineKey,
                TimelinePublishKey = t.PublishKey,
                SchemaName = t.Schema.Type.Name,
                EnvironmentId = t.EnvironmentId,
                DeviceName = (t.EnvironmentId == null ? null : environments.GetValueOrDefault(t.EnvironmentId)?.DeviceName) ?? t.EnvironmentId,
                Owner = users.TryGetValue(t.OwnerId, out var user)
                    ? new CommonReportUser { UserId = user.UserId, Username = user.Username, DisplayName = user.DisplayName ?? user.Username }
                    : new CommonReportUser { UserId = t.OwnerId }
            }).ToArray());
        }

        /// <summary>
        /// The timelines of each team: those of its members' devices.
        /// </summary>
        public Task<IReadOnlyDictionary<CommonReportTeam, CommonReportTimeline[]>> GetTimelinesByTeamAsync(CommonReportTimeline[] timelines, CancellationToken cancellationToken)
        {
            IReadOnlyDictionary<CommonReportTeam, CommonReportTimeline[]> timelinesByTeam = _teamCache.Teams.ToDictionary(
                t => new CommonReportTeam { TeamId = t.TeamId, Name = t.Name, Members = t.Members },
                t => timelines.Where(tl => t.Includes(tl.Owner.UserId, tl.DeviceName)).ToArray());
            return Task.FromResult(timelinesByTeam);
        }

        /// <summary>
        /// The owners of the timelines, each once.
        /// </summary>
        public IEnumerable<CommonReportUser> GetUsers(CommonReportTimeline[] timelines)
        {
            return timelines.GroupBy(t => t.Owner.UserId).Select(g => g.First().Owner);
        }

        public Task<IEnumerable<CommonReportDevice>> GetDevicesAsync(CommonReportTimeline[] timelines, CancellationToken cancellationToken)
        {
            return Task.FromResult(timelines.GroupBy(t => t.DeviceName).Select(g => new CommonReportDevice { DeviceName = g.Key, Timelines = g.ToArray() }));
        }

        /// <summary>
        /// The hour ranges of the time tables that cover the days from fromDate to toDate, both
        /// whole, each day starting shiftDayStart hours after midnight. The day table keeps every
        /// hour, so it can be filtered and grouped by date, hour and day of the week.
        /// </summary>
        public Dictionary<TableHourQueryKey, TableHourQuery[]> GetHourQueryByTable(Date fromDate, Date toDate, bool queryByDayOfWeek, int shiftDayStart)
        {
            var query = new TableHourQuery(ActivityReportTimeGrouping.Day, TableHourQueryKey.NoSign,
                new Hour(fromDate.StartDateTime().AddHours(shiftDayStart)),
                new Hour(toDate.EndDateTime().AddHours(shiftDayStart - 1)));
            return new Dictionary<TableHourQueryKey, TableHourQuery[]> { { query.Key, new[] { query } } };
        }
    }
}
