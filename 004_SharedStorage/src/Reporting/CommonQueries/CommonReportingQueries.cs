using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.Diagnostics;
using Shared.Storage.Users.Caching;

namespace Shared.Storage.Reporting.CommonQueries
{
    /// <summary>
    /// Queries the reports share. Every timeline of the core store counts as published.
    /// </summary>
    public class CommonReportingQueries
    {
        private readonly ITimelineCache _timelineCache;
        private readonly UserCache _userCache;
        private readonly TimelineEnvironmentCache _environmentCache;

        public CommonReportingQueries(ITimelineCache timelineCache, UserCache userCache, TimelineEnvironmentCache environmentCache)
        {
            _timelineCache = timelineCache;
            _userCache = userCache;
            _environmentCache = environmentCache;
        }

        public Task<CommonReportTimeline[]> GetAllTimelinesAsync(CancellationToken cancellationToken)
        {
            var users = _userCache.Users.ToDictionary(u => u.UserId);
            var environments = _environmentCache.Environments.ToDictionary(e => e.EnvironmentId);
            return Task.FromResult(_timelineCache.Timelines.Select(t => new CommonReportTimeline
            {
                TimelineKey = t.TimelineKey,
                TimelinePublishKey = t.PublishKey,
                DeviceName = t.EnvironmentId != null && environments.TryGetValue(t.EnvironmentId, out var environment) ? environment.DeviceName : null,
                SchemaName = t.Schema.Type.Name,
                Owner = users.TryGetValue(t.OwnerId, out var owner) ? new CommonReportUser { UserId = owner.UserId, DisplayName = owner.DisplayName, Username = owner.Username } : null,
                EnvironmentId = t.EnvironmentId
            }).ToArray());
        }
    }
}
