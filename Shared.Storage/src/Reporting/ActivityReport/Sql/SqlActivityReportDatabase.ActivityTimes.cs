/*
 * Reads activity report data from SQL for one or more timelines, each identified by a publish key.
 * Every public method first resolves publish keys to internal report ids, turns those ids into
 * named parameters ReportId0, ReportId1 and so on, and asks the activity database provider for
 * matching SQL text. The SQL receives hour-level bounds alongside the exact FromTime and ToTime,
 * and returned rows are rechecked in memory against the exact window. The two streaming methods
 * take the long-running-query lock before opening a connection and pass filtered batches to a
 * caller callback. Results are keyed back to publish keys by the report id in column 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Sequences;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public partial class SqlActivityReportDatabase : IActivityReportDatabase
    {
        /// <inheritdoc />
        public async Task<Dictionary<string, ActivityReportActivityTime[]>> GetActivityTimesAsync(string[] timelinePublishKeys, DateTime? fromTime, DateTime? toTime, CancellationToken cancellationToken)
        {
            // The connection stays open for the key lookup and for every batch query below.
            using (Profiler.Task("SqlActivityReportDatabase.GetActivities"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Only keys that resolve to a report id appear in this map, so unknown publish
                // keys yield no entry in the result.
                var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);

                var result = new Dictionary<string, ActivityReportActivityTime[]>();
                // An empty map returns an empty dictionary without running any activity query.
                if (!timelinePublishKeyByReportId.Any())
                    return result;

                // Ids are split into groups of SqlSettings.ParameterBatchSize so that no single
                // statement exceeds that many report id parameters; each group runs its own query.
                foreach (var reportIds in timelinePublishKeyByReportId.Keys.Batch(SqlSettings.ParameterBatchSize))
                {
                    // The index restarts at zero for every batch, so each batch's SQL is built
                    // from its own ReportId0..ReportIdN names.
                    var reportIdParameters = reportIds
                        .Select((r, i) => DbQueryParameter.Create($"ReportId{i}", r))
                        .ToArray();

                    using (Profiler.Task("GetActivitiesSql"))
                    {
                        // The SQL text depends on which bounds are null, so it is rebuilt per
                        // batch with the same window.
                        var getActivityTimesSql = _activityDatabaseProvider.GetActivityTimesSql(reportIdParameters.Select(p => p.Name), fromTime, toTime);
                        // Column 0 of each row is the report id; the remaining columns are read by
                        // CreateActivityTime. Report ids with no surviving rows are never added,
                        // so their publish keys are missing from the result rather than mapped to
                        // empty arrays.
                        connection.EnumerateValues(getActivityTimesSql, reportIdParameters
                            .Append(DbQueryParameter.Create("FromHour", fromTime?.StartHour().StartDateTime))
                            .Append(DbQueryParameter.Create("ToHour", toTime?.EndHour().EndDateTime))
                            .Append(DbQueryParameter.Create("FromTime", fromTime))
                            .Append(DbQueryParameter.Create("ToTime", toTime))
                            .ToArray())
                        .Select(r => new
                        {
                            ReportId = r[0].AsInt32(),
                            Activity = CreateActivityTime(r)
                        })
                        .Where(r =>
                        {
                            // The window is half-open: an activity starting exactly at toTime is
                            // dropped. With 09:00–10:00, a row 10:00–10:15 is excluded.
                            if (toTime != null && r.Activity.StartTime.DateTime >= toTime)
                                return false;

                            // An activity must end strictly after fromTime, so with 09:00–10:00 a
                            // row 08:30–09:00 is excluded while 08:30–09:01 is kept.
                            if (fromTime != null)
                                return r.Activity.EndTime.DateTime > fromTime;

                            // With both bounds null every row passes.
                            return true;
                        })
                        .GroupBy(x => x.ReportId, x => x.Activity)
                        .Each(g => result.Add(timelinePublishKeyByReportId[g.Key], g.ToArray()));
                    }
                }

                return result;
            }
        }

        /// <inheritdoc />
        public async Task<Dictionary<string, ActiveTimeActivity[]>> GetActiveTimeActivitiesAsync(string[] timelinePublishKeys, DateTime fromTime, DateTime toTime, CancellationToken cancellationToken)
        {
            // Same flow as GetActivityTimesAsync, except that both bounds are required, so the
            // hour parameters and the in-memory check never deal with null.
            using (Profiler.Task("SqlActivityReportDatabase.GetActiveTimeActivities"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);

                var result = new Dictionary<string, ActiveTimeActivity[]>();
                // No resolved report ids means no query and an empty dictionary.
                if (!timelinePublishKeyByReportId.Any())
                    return result;

                foreach (var reportIds in timelinePublishKeyByReportId.Keys.Batch(SqlSettings.ParameterBatchSize))
                {
                    var reportIdParameters = reportIds
                        .Select((r, i) => DbQueryParameter.Create($"ReportId{i}", r))
                        .ToArray();

                    // The filter keeps rows where start < toTime and end > fromTime, the same
                    // half-open overlap used for activity times.
                    using (Profiler.Task("GetActiveTimeActivitiesSql"))
                        connection.EnumerateValues(_activityDatabaseProvider.GetActiveTimeActivitiesSql(reportIdParameters.Select(p => p.Name), fromTime, toTime), reportIdParameters
                            .Append(DbQueryParameter.Create("FromHour", fromTime.StartHour().StartDateTime))
                            .Append(DbQueryParameter.Create("ToHour", toTime.EndHour().EndDateTime))
                            .Append(DbQueryParameter.Create("FromTime", fromTime))
                            .Append(DbQueryParameter.Create("ToTime", toTime))
                            .ToArray())
                        .Select(r => new
                        {
                            ReportId = r[0].AsInt32(),
                            Activity = CreateActiveTimeActivity(r)
                        })
                        .Where(r => r.Activity.StartTime < toTime && r.Activity.EndTime > fromTime)
                        .GroupBy(x => x.ReportId, x => x.Activity)
                        .Each(g => result.Add(timelinePublishKeyByReportId[g.Key], g.ToArray()));
                }

                // Timelines without overlapping rows are absent from the dictionary.
                return result;
            }
        }

        /// <inheritdoc />
        public async Task EnumerateActivitiesAsync(string timelinePublishKey, DateTime? fromTime, DateTime? toTime, int batchSize, Func<IReadOnlyList<ActivityReportActivity>, CancellationToken, Task> onBatchReady, bool orderAscending, CancellationToken cancellationToken)
        {
            // The lock is requested with a ten-second timeout before the connection opens, and it
            // is held until enumeration and every awaited callback have finished, so slow
            // callbacks extend how long it is held.
            using (Profiler.Task("SqlActivityReportDatabase.EnumerateActivitiesAsync"))
            using (await _database.LockForLongRunningQueryAsync(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            using (Profiler.Task("SqlActivityReportDatabase.EnumerateActivitiesAsync (CommitLockAcquired)"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // A single publish key is resolved directly, so there is no batching and only the
                // parameter named ReportId is used.
                var reportId = await GetReportIdAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false);
                // An unknown key returns without ever invoking onBatchReady.
                if (reportId == null)
                    return;

                var reportIdParameters = new[]
                {
                    DbQueryParameter.Create("ReportId", reportId)
                };

                // orderAscending is passed into the SQL, so the order in which batches reach the
                // callback comes from the query, not from any sorting here.
                var getActivitiesSql = _activityDatabaseProvider.GetActivitiesSql(reportIdParameters.Select(p => p.Name), fromTime, toTime, orderAscending);

                // Each raw batch of up to batchSize rows is mapped and then filtered before it is
                // handed over, so the callback can receive fewer than batchSize items, and even an
                // empty list when a whole batch falls outside the window.
                await connection.EnumerateValuesAsync(
                        getActivitiesSql,
                        reportIdParameters
                            .Append(DbQueryParameter.Create("FromHour", fromTime?.StartHour().StartDateTime))
                            .Append(DbQueryParameter.Create("ToHour", toTime?.EndHour().EndDateTime))
                            .Append(DbQueryParameter.Create("FromTime", fromTime))
                            .Append(DbQueryParameter.Create("ToTime", toTime))
                            .ToArray(),
                        batchSize,
                        (batch, ct) => onBatchReady(batch.Select(CreateActivity)
                                .Where(
                                    r =>
                                    {
                                        // Same half-open rule as the other queries: start must be
                                        // before toTime and end after fromTime.
                                        if (toTime != null && r.StartTime.DateTime >= toTime)
                                            return false;

                                        if (fromTime != null)
                                            return r.EndTime.DateTime > fromTime;

                                        return true;
                                    })
                                .ToArray(),
                            ct),
                        cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Like EnumerateActivitiesAsync but for several timelines in one query, tagging each
        /// activity with its publish key taken from the report id in column 0.
        /// </summary>
        public async Task EnumerateActivitiesWithTimelinePublishKeyAsync(string[] timelinePublishKeys, DateTime? fromTime, DateTime? toTime, int batchSize, Func<IReadOnlyList<ActivityReportActivityWithTimelinePublishKey>, CancellationToken, Task> onBatchReady, bool orderAscending, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.EnumerateActivitiesWithTimelinePublishKeyAsync"))
            using (await _database.LockForLongRunningQueryAsync(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            using (Profiler.Task("SqlActivityReportDatabase.EnumerateActivitiesWithTimelinePublishKeyAsync (CommitLockAcquired)"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var timelinePublishKeysByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);
                // All ids go into one statement without batching, so the count is capped at 100
                // resolved report ids. Unresolved keys do not count, and the check runs after the
                // lock and connection are already held.
                if (timelinePublishKeysByReportId.Count > 100)
                    throw new ArgumentException("Could not enumerate activities for more than 100 timelines.");

                if (!timelinePublishKeysByReportId.Any())
                    return;

                // Parameter names run from ReportId0 to ReportId99 at most, given the cap above.
                var reportIdParameters = timelinePublishKeysByReportId.Keys
                    .Select((r, i) => DbQueryParameter.Create($"ReportId{i}", r))
                    .ToArray();

                var getActivitiesSql = _activityDatabaseProvider.GetActivitiesSql(reportIdParameters.Select(p => p.Name), fromTime, toTime, orderAscending);

                // Rows from all requested timelines arrive in the same batches, and the publish
                // key for each row is looked up from its report id as the batch is mapped.
                await connection.EnumerateValuesAsync(
                        getActivitiesSql,
                        reportIdParameters
                            .Append(DbQueryParameter.Create("FromHour", fromTime?.StartHour().StartDateTime))
                            .Append(DbQueryParameter.Create("ToHour", toTime?.EndHour().EndDateTime))
                            .Append(DbQueryParameter.Create("FromTime", fromTime))
                            .Append(DbQueryParameter.Create("ToTime", toTime))
                            .ToArray(),
                        batchSize,
                        (batch, ct) => onBatchReady(batch.Select(r => CreateActivityWithTimelinePublishKey(timelinePublishKeysByReportId[r[0].AsInt32()], r))
                                .Where(
                                    r =>
                                    {
                                        // Same half-open window filter as
                                        // EnumerateActivitiesAsync.
                                        if (toTime != null && r.StartTime.DateTime >= toTime)
                                            return false;

                                        if (fromTime != null)
                                            return r.EndTime.DateTime > fromTime;

                                        return true;
                                    })
                                .ToArray(),
                            ct),
                        cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Requires an open transaction from the caller; the sequence call below runs inside it.
        /// </summary>
        private async Task LockCommonGroupsAsync(IDatabaseTransaction transaction, CancellationToken cancellationToken)
        {
            // A cancelled token stops the method before the sequence is touched.
            cancellationToken.ThrowIfCancellationRequested();

            // The returned value is discarded; the call is made only for its effect on the named
            // sequence within the caller's transaction.
            await _sequence.GetNextValueAsync(transaction, "GroupReport/CommonGroupLock", 1, false, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Expects rows of report id, start and end in columns 0 to 2 and materializes them into an
        /// array before returning.
        /// </summary>
        private Tuple<int, Interval<DateTime>>[] EnumerateFirstLastActivities(IDatabaseConnection connection, string getFirstLastActivitesSql, DbQueryParameter[] reportIdParameters)
        {
            return connection.EnumerateValues(getFirstLastActivitesSql, reportIdParameters)
                .Select(r => Tuple.Create(r[0].AsInt32(), new Interval<DateTime>(r[1].AsDateTime(), r[2].AsDateTime())))
                .ToArray();
        }

        /// <summary>
        /// Returns one interval that spans every requested timeline, or null when nothing is known.
        /// </summary>
        public async Task<Interval<DateTime>> GetFirstLastActiveTimeAsync(string[] timelinePublishKeys, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetFirstLastActiveTimes"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Only publish keys that resolve to report ids take part in the span.
                var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);

                // Null here means that none of the keys resolved.
                if (!timelinePublishKeyByReportId.Any())
                    return null;

                var intervalByTimelinePublishKey = new Dictionary<string, Interval<DateTime>>();

                // Batched by SqlSettings.ParameterBatchSize like GetActivityTimesAsync, with
                // parameter names restarting at ReportId0 in every batch.
                foreach (var reportIds in timelinePublishKeyByReportId.Keys.Batch(SqlSettings.ParameterBatchSize))
                {
                    var reportIdParameters = reportIds
                        .Select((r, i) => DbQueryParameter.Create($"ReportId{i}", r))
                        .ToArray();

                    // One interval per report id is stored under its publish key; Dictionary.Add
                    // throws if the same publish key arrives twice.
                    EnumerateFirstLastActivities(connection, _activityDatabaseProvider.GetFirstLastActivitiesSql(reportIdParameters.Select(p => p.Name), false), reportIdParameters)
                        .Each(t => { intervalByTimelinePublishKey.Add(timelinePublishKeyByReportId[t.Item1], t.Item2); });
                }

                // Keys can resolve and still return no rows, in which case the result is also
                // null.
                if (!intervalByTimelinePublishKey.Any())
                    return null;

                // The span takes the earliest start and the latest end across timelines: A
                // 08:00–12:00 and B 09:00–17:00 combine to 08:00–17:00, even though neither
                // timeline covers that whole range.
                return new Interval<DateTime>(
                    intervalByTimelinePublishKey.Values.Min(x => x.Start),
                    intervalByTimelinePublishKey.Values.Max(x => x.End));
            }
        }
    }
}
