/*
 * Declares the activity report store: reading and updating per-timeline reports, and reading
 * activities by id, group, group list or time range. It also resolves common group and group list
 * ids and sums hours and seconds over group time tables. Most reads take timeline publish keys and
 * return results keyed by them. Five related report databases are reached through its properties.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Reporting.CategoryReporting;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.EnvironmentReporting;
using Shared.Storage.Reporting.ReportQueries;
using Shared.Storage.Reporting.TeamReporting;
using Shared.Storage.Reporting.UserReporting;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// The activity report: activities, common groups and group lists, and their times, with the
    /// report databases that share its database.
    /// </summary>
    public interface IActivityReportDatabase
    {
        IEntityReportDatabase EntityReportDatabase { get; }
        IEnvironmentReportDatabase EnvironmentReportDatabase { get; }
        IUserReportDatabase UserReportDatabase { get; }
        ITeamReportDatabase TeamReportDatabase { get; }
        ICategoryReportDatabase CategoryReportDatabase { get; }

        Task<Report> GetReportAsync(string timelinePublishKey, CancellationToken cancellationToken);
        /// <summary>
        /// Applies an ActivityReportUpdate and returns the Report that results.
        /// </summary>
        Task<Report> UpdateAsync(ActivityReportUpdate update, CancellationToken cancellationToken);
        Task CollectGarbageAsync(ReportGroupType[] reportGroupTypes, CancellationToken cancellationToken);

        Task<ActivityReportActivity> GetActivityAsync(string timelinePublishKey, int activityId, CancellationToken cancellationToken);
        Task<ActivityReportActivity[]> GetActivitiesAsync(string timelinePublishKey, int[] activityIds, CancellationToken cancellationToken);
        Task<ActivityReportActivity[]> GetActivitiesByGroupIdsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken);
        Task<ActivityReportActivity[]> GetActivitiesByGroupListIdsAsync(string timelinePublishKey, int[] groupListIds, CancellationToken cancellationToken);
        /// <summary>
        /// The result is keyed by timeline publish key. ActivityReader looks up its own key and
        /// treats a missing entry as no activities. Either bound may be null.
        /// </summary>
        Task<Dictionary<string, ActivityReportActivity[]>> GetActivitiesAsync(string[] timelinePublishKeys, DateTime? fromTime, DateTime? toTime, CancellationToken cancellationToken);

        /// <inheritdoc cref="GetActivitiesAsync(string[], DateTime?, DateTime?, CancellationToken)"/>
        Task<Dictionary<string, ActivityReportActivityTime[]>> GetActivityTimesAsync(string[] timelinePublishKeys, DateTime? fromTime, DateTime? toTime, CancellationToken cancellationToken);
        /// <summary>
        /// Unlike the overload above, both bounds are required, and results carry plain DateTime
        /// values instead of offsets.
        /// </summary>
        Task<Dictionary<string, ActiveTimeActivity[]>> GetActiveTimeActivitiesAsync(string[] timelinePublishKeys, DateTime fromTime, DateTime toTime, CancellationToken cancellationToken);
        /// <summary>
        /// Instead of returning one array, hands activities to onBatchReady in lists sized by
        /// batchSize. The awaited callback also gets the cancellation token, and orderAscending
        /// picks the direction.
        /// </summary>
        Task EnumerateActivitiesAsync(string timelinePublishKey, DateTime? fromTime, DateTime? toTime, int batchSize, Func<IReadOnlyList<ActivityReportActivity>, CancellationToken, Task> onBatchReady, bool orderAscending, CancellationToken cancellationToken);
        /// <summary>
        /// Does the same across several timelines, pairing each activity with its publish key so a
        /// batch may mix timelines.
        /// </summary>
        Task EnumerateActivitiesWithTimelinePublishKeyAsync(string[] timelinePublishKeys, DateTime? fromTime, DateTime? toTime, int batchSize, Func<IReadOnlyList<ActivityReportActivityWithTimelinePublishKey>, CancellationToken, Task> onBatchReady, bool orderAscending, CancellationToken cancellationToken);
        /// <summary>
        /// Returns one interval over all the given timelines, while the next method returns a
        /// dictionary of intervals keyed by string.
        /// </summary>
        Task<Interval<DateTime>> GetFirstLastActiveTimeAsync(string[] timelinePublishKeys, CancellationToken cancellationToken);
        Task<Dictionary<string, Interval<DateTime>>> GetFirstLastActiveTimesAsync(string[] tagTimelinePublishKeys, string[] computerUsageTimelinePublishKey, string[] tags, bool inverse, CancellationToken cancellationToken);

        /// <summary>
        /// Keyed by timeline publish key, like the other multi-timeline reads.
        /// </summary>
        Task<Dictionary<string, RecentGroupListDbView[]>> GetLatestGroupListsAsync(string[] timelinePublishKeys, CancellationToken cancellationToken);
        Task<int[]> GetUsedGroupListIdsAsync(string timelinePublishKey, CancellationToken cancellationToken);
        Task<ActivityReportGroupListUsageSummary[]> GetGroupListUsageSummary(string timelinePublishKey, CancellationToken cancellationToken);

        Task<ActivityReportCommonGroupList[]> GetCommonGroupListsAsync(ReportGroupType reportGroupType, string keyStart, CancellationToken cancellationToken);
        /// <summary>
        /// Both fetch by common id, the first column of the CommonGroupList and CommonGroup rows
        /// that the Create methods read.
        /// </summary>
        Task<ActivityReportCommonGroupList[]> GetCommonGroupListsAsync(IEnumerable<int> commonIds, CancellationToken cancellationToken);
        Task<ActivityReportCommonGroup[]> GetCommonGroupsAsync(IEnumerable<int> commonIds, CancellationToken cancellationToken);
        Task<ActivityReportCommonGroup[]> GetCommonGroupsAsync(ReportGroupType groupType, IEnumerable<string> keys, CancellationToken cancellationToken);
        /// <summary>
        /// Maps common keys, each a report group type with a key hash, to common ids. The value
        /// equality of ActivityReportCommonKey lets callers look these up with newly built keys.
        /// </summary>
        Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupIdsAsync(IEnumerable<ActivityReportCommonKey> commonKeys, CancellationToken cancellationToken);
        Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupListIdsAsync(IEnumerable<ActivityReportCommonKey> commonKeys, CancellationToken cancellationToken);

        /// <summary>
        /// returnColumn picks which column the returned rows carry. The other arguments narrow the
        /// timelines, common ids, date range, hours and days.
        /// </summary>
        Task<QueryTimeRow[]> GetQueryTimesAsync(string[] timelinePublishKeys, int[] commonIds, Date fromDate, Date toDate, int[] hoursOfDay, DayOfWeek[] daysOfWeek, int shiftDayStart, QueryTimeColumn returnColumn, CancellationToken cancellationToken);
        /// <summary>
        /// Like the methods below, takes table hour queries keyed by TableHourQueryKey, together
        /// with day-of-week, hour-of-day and integer shiftDayStart filters.
        /// </summary>
        Task<double> GetGroupTotalHoursAsync(string[] timelinePublishKeys, ReportGroupType reportGroupType, Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart, CancellationToken cancellationToken);
        /// <summary>
        /// maxResultCount is nullable, so the number of top groups may be left unbounded.
        /// </summary>
        Task<Dictionary<int, double>> GetTopGroupsTotalHoursByKeyAsync(string[] timelinePublishKeys, ReportGroupType reportGroupType, int? maxResultCount, Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart, CancellationToken cancellationToken);
        Task<Dictionary<string, int>> GetTotalSecondsByTimelinePublishKeysAsync(string[] timelinePublishKeys, int[] commonGroupIds, ReportGroupType reportGroupType, Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart, CancellationToken cancellationToken);
        Task<TimelineHourDbView[]> GetTotalSecondsByTimelineHourAsync(string[] timelinePublishKeys, int[] commonGroupIds, ReportGroupType reportGroupType, Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, CancellationToken cancellationToken);
        /// <summary>
        /// dateType and firstDayOfWeek choose how the seconds are grouped into days or longer
        /// spans.
        /// </summary>
        Task<TimelineDayDbView[]> GetTotalSecondsByGroupDayAsync(string[] timelinePublishKeys, int[] commonGroupIds, ReportGroupType reportGroupType, Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, GroupByTime dateType, DayOfWeek firstDayOfWeek, int[] hoursOfDay, int shiftDayStart, CancellationToken cancellationToken);

        Task<string> GetServerInfoAsync(CancellationToken cancellationToken);
    }
}
