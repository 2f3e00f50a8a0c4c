/*
 * Builds a report query for one group type. The server settings supply the day shift and the first
 * weekday, and the group type picks a timeline schema. The timelines of that schema are narrowed
 * by key and then by team before they go into the query.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.Handlers.WebSite.Analytics
{
    public class AnalyticsService
    {
        private readonly CommonReportingQueries _commonReportingQueries;
        private readonly IServerSettingsService _settingsService;

        public AnalyticsService(CommonReportingQueries commonReportingQueries, IServerSettingsService settingsService)
        {
            _commonReportingQueries = commonReportingQueries;
            _settingsService = settingsService;
        }

        /// <summary>
        /// A report query over the timelines that hold the group type: of the team when one is
        /// given, of the named timelines (keys) when some are, else of all timelines. With
        /// allTimelines no team or timeline filter applies, as for anonymous shared reports.
        /// </summary>
        public async Task<CommonReportQuery> CreateReportQueryAsync(ReportGroupType groupType, int? teamId, string[] timelineKeys, CancellationToken cancellationToken, bool allTimelines = false)
        {
            var settings = await _settingsService.GetAsync(cancellationToken).ConfigureAwait(false);
            var schemaName = SchemaOf(groupType).Type.Name;
            // A null key list keeps every timeline of the schema, while an empty array keeps none;
            // allTimelines skips the key check.
            var timelines = (await _commonReportingQueries.GetAllTimelinesAsync(cancellationToken).ConfigureAwait(false))
                .Where(t => t.SchemaName == schemaName)
                .Where(t => allTimelines || timelineKeys == null || timelineKeys.Contains(t.TimelineKey))
                .ToArray();
            // The team filter works on the key-filtered timelines: GetTimelinesByTeamAsync groups
            // them by team, and only the groups whose TeamId equals teamId are kept.
            if (!allTimelines && teamId != null)
            {
                var timelinesByTeam = await _commonReportingQueries.GetTimelinesByTeamAsync(timelines, cancellationToken).ConfigureAwait(false);
                timelines = timelinesByTeam.Where(t => t.Key.TeamId == teamId).SelectMany(t => t.Value).ToArray();
            }
            // The query carries just the one group type.
            return new CommonReportQuery(new[] { groupType }, timelines, null, settings.ShiftDayStart, settings.FirstDayOfWeek);
        }

        private static ChangeLogSchema SchemaOf(ReportGroupType groupType)
        {
            // Application and WebSite share the Application schema; every other group type except
            // Document falls to the Tag schema.
            switch (groupType)
            {
                case ReportGroupType.Application:
                case ReportGroupType.WebSite:
                    return ChangeLogSchemas.Application;
                case ReportGroupType.Document:
                    return ChangeLogSchemas.Document;
                default:
                    return ChangeLogSchemas.Tag;
            }
        }
    }
}
