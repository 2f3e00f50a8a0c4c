/*
 * Serves one SQL-backed activity report: it reads the report and its activities by timeline
 * publish key, applies report updates in a single transaction, and deletes reports that are marked
 * for deletion, along with unused common groups and group lists. The constructor resolves one
 * database from the activity provider's connection info and shares it, along with ReportName, with
 * five sub-report databases. UpdateAsync runs in a fixed order: it first syncs common groups and
 * lists, then applies the report update that yields the report id, then writes activities and
 * times, and commits at the end. Reads first turn a publish key into a report id and then query in
 * batches of SqlSettings.ParameterBatchSize parameters. Garbage collection keeps the time of its
 * last common-group pass in instance state.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;
using Shared.Storage.Reporting.CategoryReporting;
using Shared.Storage.Reporting.CategoryReporting.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.EnvironmentReporting;
using Shared.Storage.Reporting.EnvironmentReporting.Sql;
using Shared.Storage.Reporting.Sql;
using Shared.Storage.Reporting.TeamReporting;
using Shared.Storage.Reporting.TeamReporting.Sql;
using Shared.Storage.Reporting.UserReporting;
using Shared.Storage.Reporting.UserReporting.Sql;
using Shared.Storage.Sequences;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public partial class SqlActivityReportDatabase : IActivityReportDatabase
    {
        /// <summary>
        /// Built once in the constructor, these sub-report databases all use the same _database and
        /// ReportName, so their queries go to the same store as this class.
        /// </summary>
        public IEntityReportDatabase EntityReportDatabase { get; }
        public IEnvironmentReportDatabase EnvironmentReportDatabase { get; }
        public IUserReportDatabase UserReportDatabase { get; }
        public ITeamReportDatabase TeamReportDatabase { get; }
        public ICategoryReportDatabase CategoryReportDatabase { get; }

        private readonly ISqlDatabaseProvider _databaseProvider;
        private readonly ISqlActivityReportDatabaseProvider _activityDatabaseProvider;
        private readonly ISqlEntityReportDatabaseProvider _entityDatabaseProvider;
        private readonly ISqlSequence _sequence;
        private readonly SqlReportingDatabase _reportingDatabase;
        private readonly SqlEntityReportCache _entityReportCache;
        private readonly SqlActivityReportCache _activityReportCache;
        private readonly CommonReportingQueries _commonReportingQueries;
        private readonly ISqlDatabase _database;
        /// <summary>
        /// Starts at default(DateTime), so the first CollectGarbageAsync call on a new instance
        /// always runs the common-group pass. The value lives only in this instance, so each
        /// instance keeps its own daily schedule.
        /// </summary>
        private DateTime _lastCommonGroupGarbageCollectionTime;

        public ISqlActivityReportDatabaseProvider SqlDatabaseProvider => _activityDatabaseProvider;

        public SqlActivityReportDatabase(
            ISqlDatabaseProvider databaseProvider,
            ISqlActivityReportDatabaseProvider activityDatabaseProvider,
            ISqlEntityReportDatabaseProvider entityDatabaseProvider,
            ISqlEnvironmentReportDatabaseProvider environmentReportDatabaseProvider,
            ISqlUserReportDatabaseProvider userReportDatabaseProvider,
            ISqlTeamReportDatabaseProvider teamReportDatabaseProvider,
            ISqlCategoryReportDatabaseProvider categoryReportDatabaseProvider,
            ISqlSequence sequence,
            SqlReportingDatabase reportingDatabase,
            SqlDocumentDatabase documentDatabase,
            SqlEntityReportCache entityReportCache,
            SqlActivityReportCache activityReportCache,
            CommonReportingQueries commonReportingQueries)
        {
            _databaseProvider = databaseProvider;
            _activityDatabaseProvider = activityDatabaseProvider;
            _entityDatabaseProvider = entityDatabaseProvider;
            _sequence = sequence;
            _reportingDatabase = reportingDatabase;
            _entityReportCache = entityReportCache;
            _activityReportCache = activityReportCache;
            _commonReportingQueries = commonReportingQueries;
            // This single ISqlDatabase is used by every method here and by all sub-databases. Its
            // connection info comes from the activity provider, not from the entity or other
            // providers.
            _database = databaseProvider.GetDatabase(activityDatabaseProvider.ConnectionInfo);
            // Only the entity database receives the reporting database and the entity cache.
            // CollectGarbageAsync casts EntityReportDatabase back to SqlEntityReportDatabase, so a
            // different type assigned here would make that cast throw.
            EntityReportDatabase = new SqlEntityReportDatabase(ReportName, _database, _reportingDatabase, entityDatabaseProvider,
                entityReportCache);
            EnvironmentReportDatabase = new SqlEnvironmentReportDatabase(ReportName, _database, environmentReportDatabaseProvider, documentDatabase);
            UserReportDatabase = new SqlUserReportDatabase(ReportName, _database, userReportDatabaseProvider, documentDatabase);
            TeamReportDatabase = new SqlTeamReportDatabase(ReportName, _database, teamReportDatabaseProvider, documentDatabase);
            CategoryReportDatabase = new SqlCategoryReportDatabase(ReportName, _database, categoryReportDatabaseProvider, documentDatabase);
        }

        /// <summary>
        /// Runs the provider's server-info SQL as a scalar. The `as string` turns any non-string
        /// scalar into null instead of throwing.
        /// </summary>
        public async Task<string> GetServerInfoAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetServerInfo"))
            {
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    return await connection.ExecuteScalarAsync(_databaseProvider.GetServerInfoSql(), cancellationToken)
                        .ConfigureAwait(false) as string;
                }
            }
        }

        /// <summary>
        /// Returns null when the reporting database finds no report for the key, through the
        /// null-conditional on report.
        /// </summary>
        public async Task<Report> GetReportAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetReport"))
            {
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    var report = await _reportingDatabase.GetReportAsync(connection, ReportName, timelinePublishKey, cancellationToken)
                        .ConfigureAwait(false);

                    return report?.Report;
                }
            }
        }

        /// <summary>
        /// Every write uses one transaction, and Commit is reached only after all steps succeed, so
        /// an exception in any step leaves nothing committed by this call. The report id produced
        /// by the shared report helper is needed by every step after it.
        /// </summary>
        public async Task<Report> UpdateAsync(ActivityReportUpdate update, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.Update"))
            {
                using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Common groups and group lists are synced only when the update carries group
                    // or group list times. Otherwise only the report, activities and hourly times
                    // are written.
                    if (update.UpdateGroupTimes || update.UpdateGroupListTimes)
                    {
                        // The common-group lock is taken only when the report update creates,
                        // updates or deletes any group or group list. If all six collections are
                        // empty, the sync calls below still run, but without the lock.
                        if (update.ReportUpdate.CreateGroups.Any() ||
                            update.ReportUpdate.UpdateGroups.Any() ||
                            update.ReportUpdate.DeleteGroupIds.Any() ||
                            update.ReportUpdate.CreateGroupLists.Any() ||
                            update.ReportUpdate.UpdateGroupLists.Any() ||
                            update.ReportUpdate.DeleteGroupListIds.Any())
                        {
                            await LockCommonGroupsAsync(transaction, cancellationToken)
                                .ConfigureAwait(false);
                        }

                        // The common groups added here are passed to UpdateGroupCommonIds so the
                        // update's groups can be linked to common ids before any times are
                        // written. Group lists follow the same two-step pattern below.
                        var addedGroups = await UpdateCommonGroupsAsync(
                                transaction,
                                update.ReportUpdate,
                                cancellationToken)
                            .ConfigureAwait(false);

                        // Called without await, so it completes synchronously on the transaction
                        // before the group list sync starts.
                        UpdateGroupCommonIds(
                            transaction,
                            update,
                            update.CommonReportGroupTypes,
                            addedGroups,
                            cancellationToken);

                        var addedGroupLists = await UpdateCommonGroupListsAsync(
                                transaction,
                                update.ReportUpdate,
                                cancellationToken)
                            .ConfigureAwait(false);

                        UpdateGroupListCommonIds(
                            transaction,
                            update,
                            update.CommonReportGroupTypes,
                            addedGroupLists,
                            cancellationToken);
                    }

                    // The helper writes the report through the reporting database and entity
                    // provider inside the same transaction. Its ReportId is used by the activity,
                    // group time, group list time and hourly steps that follow.
                    var result = await new SqlReportDatabaseHelper(
                            transaction,
                            _reportingDatabase,
                            _entityDatabaseProvider,
                            ReportName,
                            update.ReportUpdate,
                            _entityReportCache)
                        .UpdateAsync(cancellationToken)
                        .ConfigureAwait(false);

                    // Activities are written after the report update because they need
                    // result.ReportId, and before any group times.
                    await UpdateActivitiesAsync(
                            transaction,
                            result.ReportId,
                            update,
                            cancellationToken)
                        .ConfigureAwait(false);

                    // For groups, and again for group lists, existing times are moved first and
                    // then updated, both with the same report id and update.
                    if (update.UpdateGroupTimes)
                    {
                        await MoveGroupTimesAsync(
                                transaction,
                                result.ReportId,
                                update,
                                cancellationToken)
                            .ConfigureAwait(false);

                        await UpdateGroupTimesAsync(
                                transaction,
                                result.ReportId,
                                update,
                                cancellationToken)
                            .ConfigureAwait(false);
                    }

                    if (update.UpdateGroupListTimes)
                    {
                        await MoveGroupListTimesAsync(
                            transaction,
                            result.ReportId,
                            update,
                            cancellationToken)
                            .ConfigureAwait(false);

                        await UpdateGroupListTimesAsync(
                                transaction,
                                result.ReportId,
                                update,
                                cancellationToken)
                            .ConfigureAwait(false);
                    }

                    // Hourly activity deltas are applied on every update, whatever the group flags
                    // are.
                    await UpdateActivityTimesByHourAsync(
                            transaction,
                            result.ReportId,
                            update.ActivityTimeTableDeltas,
                            cancellationToken)
                        .ConfigureAwait(false);

                    transaction.Commit();

                    return result.Report;
                }
            }
        }

        /// <summary>
        /// For each report marked for deletion, this removes entity data, activity rows and time
        /// rows, then deletes the report row in its own transaction. Because the report row goes
        /// last, an interruption before that point leaves the report listed again on the next call.
        /// After that, at most once a day per instance, unused common groups and then common group
        /// lists are removed.
        /// </summary>
        public async Task CollectGarbageAsync(ReportGroupType[] reportGroupTypes, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.CollectGarbage"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The list is read on a short-lived connection that is disposed before any delete
                // starts.
                SqlReport[] reportsToDelete;
                using (var connection = await _database.OpenConnectionAsync(cancellationToken))
                {
                    reportsToDelete = await _reportingDatabase.GetReportsMarkedForDeletionAsync(
                            connection,
                            ReportName,
                            cancellationToken)
                        .ConfigureAwait(false);
                }

                foreach (var report in reportsToDelete)
                {
                    // The cast relies on the constructor having assigned a
                    // SqlEntityReportDatabase.
                    await ((SqlEntityReportDatabase) EntityReportDatabase)
                        .CollectGarbageAsync(report.ReportId, cancellationToken)
                        .ConfigureAwait(false);

                    await CollectGarbageAsync(
                            report.ReportId,
                            _activityDatabaseProvider.CollectActivityGarbageSql(),
                            cancellationToken)
                        .ConfigureAwait(false);

                    // Time garbage is deleted once per pair of rule and group type. For example, 3
                    // rules and 2 group types give 6 deletes per report. Each group type is cast
                    // to byte for the provider SQL.
                    foreach (var timeTableRule in ActivityReportTimeTableRules.All)
                    {
                        foreach (var groupType in reportGroupTypes)
                        {
                            await CollectGarbageAsync(
                                    report.ReportId,
                                    _activityDatabaseProvider.CollectTimeGarbageSql(timeTableRule, (byte) groupType),
                                    cancellationToken)
                                .ConfigureAwait(false);
                        }
                    }

                    // Cancellation is checked inside the transaction, so a cancelled call leaves
                    // the report row in place and still marked.
                    using (var transaction = await _database.StartTransactionAsync(cancellationToken))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        await _reportingDatabase.DeleteReportAsync(
                                transaction,
                                ReportName,
                                report.Report.TimelinePublishKey,
                                report.Report.Timestamp,
                                cancellationToken)
                            .ConfigureAwait(false);

                        transaction.Commit();
                    }
                }

                // This runs only when more than one day has passed since the last pass. For
                // example, a last pass at 10:00 UTC yesterday with the time now at 09:00 is 23
                // hours, so it is skipped. The timestamp is set before the work, so a pass that
                // throws still waits a full day before retrying.
                if (Clock.DateTimeUtcNow() - _lastCommonGroupGarbageCollectionTime > TimeSpan.FromDays(1))
                {
                    _lastCommonGroupGarbageCollectionTime = Clock.DateTimeUtcNow();

                    cancellationToken.ThrowIfCancellationRequested();

                    using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // This takes the same lock UpdateAsync takes before it changes groups, so
                        // this delete and those changes wait on one another.
                        await LockCommonGroupsAsync(transaction, cancellationToken)
                            .ConfigureAwait(false);

                        cancellationToken.ThrowIfCancellationRequested();

                        var deleted = await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.ColllectCommonGroupGarbageSql(), cancellationToken)
                            .ConfigureAwait(false);

                        // Commit happens only when rows were deleted. With zero rows, the
                        // transaction is disposed without a commit.
                        if (deleted > 0)
                            transaction.Commit();
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // Group lists use their own transaction, so a group delete committed above
                    // stays committed even if this second pass fails or is cancelled.
                    using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                    {
                        await LockCommonGroupsAsync(transaction, cancellationToken)
                            .ConfigureAwait(false);

                        cancellationToken.ThrowIfCancellationRequested();

                        var deleted = await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.CollectCommonGroupListGarbageSql(), cancellationToken)
                            .ConfigureAwait(false);

                        if (deleted > 0)
                            transaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the publish key has no report or when no row matches the activity id.
        /// Only the first row is turned into an activity.
        /// </summary>
        public async Task<ActivityReportActivity> GetActivityAsync(string timelinePublishKey, int activityId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetActivity"))
            {
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    var reportId = await GetReportIdAsync(connection, timelinePublishKey, cancellationToken)
                        .ConfigureAwait(false);

                    if (!reportId.HasValue)
                        return null;

                    return connection
                        .EnumerateValues(
                            _activityDatabaseProvider.GetActivitySql(),
                            DbQueryParameter.Create("ReportId", reportId),
                            DbQueryParameter.Create("ActivityId", activityId))
                        .Select(CreateActivity)
                        .FirstOrDefault();
                }
            }
        }

        /// <summary>
        /// Returns activities of one report for the given ids. Activities are fetched batch by
        /// batch, so the result follows batch order, and ids with no row simply add nothing.
        /// </summary>
        public async Task<ActivityReportActivity[]> GetActivitiesAsync(
            string timelinePublishKey,
            int[] activityIds,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetActivitiesById"))
            {
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    var reportId = await GetReportIdAsync(connection, timelinePublishKey, cancellationToken)
                        .ConfigureAwait(false);

                    // An empty array is returned before any SQL runs when the report is missing or
                    // no ids are given, so the provider never builds a query with an empty id
                    // list.
                    if (!reportId.HasValue || !activityIds.Any())
                        return new ActivityReportActivity[0];

                    var result = new List<ActivityReportActivity>();
                    // Parameter names restart in each batch. For example, with a batch size of 3
                    // and ids [5,7,9,11], the first query uses ActivityId0..ActivityId2 and the
                    // second uses only ActivityId0 = 11.
                    foreach (var batch in activityIds.Batch(SqlSettings.ParameterBatchSize))
                    {
                        var rowParams = batch
                            .Select((aId, i) => DbQueryParameter.Create($"ActivityId{i}", aId))
                            .ToArray();

                        // The SQL is built from the parameter names in this batch, so its length
                        // matches the batch.
                        var sql = _activityDatabaseProvider.GetActivitiesByIdsSql(rowParams.Select(p => p.Name));
                        var sqlParameters = rowParams
                            .Append(DbQueryParameter.Create("ReportId", reportId.Value))
                            .ToArray();

                        // AddRange enumerates the rows while the connection is still open. The
                        // enumeration must not be deferred past the using block.
                        result.AddRange(connection
                            .EnumerateValues(sql, sqlParameters)
                            .Select(CreateActivity));
                    }

                    return result.ToArray();
                }
            }
        }

        /// <summary>
        /// Uses the same report-id lookup, empty-input shortcut and batching as the id lookup, with
        /// parameters named GroupId0, GroupId1 and so on.
        /// </summary>
        public async Task<ActivityReportActivity[]> GetActivitiesByGroupIdsAsync(
            string timelinePublishKey,
            int[] groupIds,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetActivitiesByGroupIdsAsync"))
            {
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    var reportId = await GetReportIdAsync(connection, timelinePublishKey, cancellationToken)
                        .ConfigureAwait(false);

                    // A missing report or an empty groupIds returns an empty array without
                    // querying.
                    if (!reportId.HasValue || !groupIds.Any())
                        return new ActivityReportActivity[0];

                    var result = new List<ActivityReportActivity>();
                    foreach (var batch in groupIds.Batch(SqlSettings.ParameterBatchSize))
                    {
                        var rowParams = batch
                            .Select((groupId, i) => DbQueryParameter.Create($"GroupId{i}", groupId))
                            .ToArray();

                        var sql = _activityDatabaseProvider.GetActivitiesByGroupIdsSql(rowParams.Select(p => p.Name));
                        var sqlParameters = rowParams
                            .Append(DbQueryParameter.Create("ReportId", reportId.Value))
                            .ToArray();

                        result.AddRange(connection
                            .EnumerateValues(sql, sqlParameters)
                            .Select(CreateActivity)
                            .ToArray());
                    }

                    return result.ToArray();
                }
            }
        }

        /// <summary>
        /// Uses the same pattern for group list ids, with parameters named GroupListId0,
        /// GroupListId1 and so on.
        /// </summary>
        public async Task<ActivityReportActivity[]> GetActivitiesByGroupListIdsAsync(
            string timelinePublishKey,
            int[] groupListIds,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetActivitiesByGroupListIds"))
            {
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    var reportId = await GetReportIdAsync(connection, timelinePublishKey, cancellationToken)
                        .ConfigureAwait(false);

                    // A missing report or an empty groupListIds returns an empty array without
                    // querying.
                    if (!reportId.HasValue || !groupListIds.Any())
                        return new ActivityReportActivity[0];

                    var result = new List<ActivityReportActivity>();
                    foreach (var batch in groupListIds.Batch(SqlSettings.ParameterBatchSize))
                    {
                        var rowParams = batch
                            .Select((glId, i) => DbQueryParameter.Create($"GroupListId{i}", glId))
                            .ToArray();

                        var sql = _activityDatabaseProvider.GetActivitiesByGroupListIdsSql(rowParams.Select(p => p.Name));
                        var sqlParameters = rowParams
                            .Append(DbQueryParameter.Create("ReportId", reportId.Value))
                            .ToArray();

                        result.AddRange(connection
                            .EnumerateValues(sql, sqlParameters)
                            .Select(CreateActivity)
                            .ToArray());
                    }

                    return result.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns activities per publish key, optionally limited to the window between fromTime
        /// and toTime. Keys are turned into report ids, report ids are queried in batches, rows are
        /// trimmed to the window, and the rows are grouped back under their publish key.
        /// </summary>
        public async Task<Dictionary<string, ActivityReportActivity[]>> GetActivitiesAsync(
            string[] timelinePublishKeys,
            DateTime? fromTime,
            DateTime? toTime,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetActivities"))
            {
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(
                            connection,
                            timelinePublishKeys,
                            cancellationToken)
                        .ConfigureAwait(false);

                    var result = new Dictionary<string, ActivityReportActivity[]>();
                    // Keys with no report never get an entry. If none match, the empty dictionary
                    // is returned.
                    if (!timelinePublishKeyByReportId.Any())
                        return result;

                    // Each report id is a dictionary key, so it appears in exactly one batch.
                    foreach (var batch in timelinePublishKeyByReportId.Keys.Batch(SqlSettings.ParameterBatchSize))
                    {
                        var rowParams = batch
                            .Select((r, i) => DbQueryParameter.Create($"ReportId{i}", r))
                            .ToArray();

                        using (Profiler.Task("GetActivitiesSql"))
                        {
                            var sql = _activityDatabaseProvider.GetActivitiesSql(
                                rowParams.Select(p => p.Name),
                                fromTime,
                                toTime);

                            // The SQL gets both hour-based bounds, from StartHour and EndHour, and
                            // the exact times. Each is null when the matching bound is not given.
                            var sqlParameters = rowParams
                                .Append(DbQueryParameter.Create("FromHour", fromTime?.StartHour().StartDateTime))
                                .Append(DbQueryParameter.Create("ToHour", toTime?.EndHour().EndDateTime))
                                .Append(DbQueryParameter.Create("FromTime", fromTime))
                                .Append(DbQueryParameter.Create("ToTime", toTime))
                                .ToArray();

                            // The first column of each row is the report id. CreateActivity builds
                            // the activity from the same row.
                            connection
                                .EnumerateValues(sql, sqlParameters)
                                .Select(r => new
                                {
                                    ReportId = r[0].AsInt32(),
                                    Activity = CreateActivity(r)
                                })
                                .Where(r =>
                                {
                                    // Only activities that overlap the window are kept: the start
                                    // must be before toTime and the end must be after fromTime,
                                    // both compared strictly. For example, with a window of 10:00
                                    // to 11:00, an activity from 9:30 to 10:00 is dropped and one
                                    // from 10:59 to 11:30 is kept.
                                    if (toTime.HasValue && !(r.Activity.StartTime.DateTime < toTime))
                                        return false;

                                    if (fromTime.HasValue)
                                        return r.Activity.EndTime.DateTime > fromTime;

                                    return true;
                                })
                                .GroupBy(x => x.ReportId, x => x.Activity)
                                .Each(g => result.Add(timelinePublishKeyByReportId[g.Key], g.ToArray()));
                        }
                    }

                    return result;
                }
            }
        }
    }
}
