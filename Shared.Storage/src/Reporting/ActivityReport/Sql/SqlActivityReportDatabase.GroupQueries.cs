using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    /// <summary>
    /// Implements <see cref="IActivityReportDatabase"/> interface for SQL database.
    /// </summary>
    public partial class SqlActivityReportDatabase : IActivityReportDatabase
    {
        #region Methods

        /// <summary>
        /// Gets the first and the last activity dates of the activities assigned to the tags publish keys and computer usage report publish key.
        /// </summary>
        /// <param name="tagTimelinePublishKeys">Tag timeline publish keys.</param>
        /// <param name="computerUsageTimelinePublishKey">Computer usage publish key.</param>
        /// <param name="tags">Tags.</param>
        /// <param name="inverse">
        ///  <c>true</c> if <paramref name="tags"/> should be excluded;
        ///  <c>false</c> if <paramref name="tags"/> should be included.
        /// </param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>First and last active times by the timeline publish key.</returns>
        public async Task<Dictionary<string, Interval<DateTime>>> GetFirstLastActiveTimesAsync(
            string[] tagTimelinePublishKeys,
            string[] computerUsageTimelinePublishKey,
            string[] tags,
            bool inverse,
            CancellationToken cancellationToken)
        {
            // Returns an empty map when neither key array has entries, after a connection has
            // already been opened. Both arrays must be non-null, or Any() throws. tags may be
            // null.
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + ".GetFirstLastActiveTimes"))
            {
                int[] commonGroupListIds = null;

                using (var connection = await _database
                    .OpenConnectionAsync(cancellationToken)
                    .ConfigureAwait(false))
                {
                    // This check runs inside the using block, so the connection is still opened
                    // and disposed even when nothing is queried.
                    if (tagTimelinePublishKeys.Any() == false &&
                        computerUsageTimelinePublishKey.Any() == false)
                    {
                        return new Dictionary<string, Interval<DateTime>>();
                    }

                    var intervalByTimelinePublishKey = new Dictionary<string, Interval<DateTime>>();
                    var tagTimelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, tagTimelinePublishKeys, cancellationToken).ConfigureAwait(false);
                    // A null or empty tags array yields no common ids. The branch below uses this
                    // to decide whether the tag query runs at all.
                    if (tags != null && tags.Any())
                    {
                        commonGroupListIds = GetCommonGroupLists(connection, ReportGroupType.Tag, tags).Select(gl => gl.CommonId).ToArray();
                    }
                    else
                    {
                        commonGroupListIds = new int[0];
                    }

                    if (tagTimelinePublishKeyByReportId.Any())
                    {
                        // The tag query is skipped only when tags were given, inverse is false and
                        // none of the tags resolved to a common group list. An include filter that
                        // matches nothing therefore returns no rows for those timelines. An
                        // exclude filter, or no filter at all (null or empty), still queries every report.
                        if (inverse || tags == null || !tags.Any() || commonGroupListIds.Any())
                        {
                            using (Profiler.Task("EnumerateFirstLastActivities.Tags"))
                            {
                                // Report ids are sent in batches of 100, each with its own
                                // parameters named ReportId0..ReportId99. For example, 250 reports
                                // run as batches of 100, 100 and 50. This keeps the parameter
                                // count per statement bounded.
                                tagTimelinePublishKeyByReportId
                                    .Keys.Batch(SqlSettings.ParameterBatchSize)
                                    .Each(batchReportIds =>
                                    {
                                        var reportIdParameters = batchReportIds
                                        .Select((r, i) => DbQueryParameter.Create($"ReportId{i}", r))
                                        .ToArray();

                                        // The common id parameters are rebuilt for every batch, so
                                        // each statement carries its own full set of CommonId
                                        // parameters alongside its report ids.
                                        var commonIdParameters = commonGroupListIds
                                        .Select((id, i) => DbQueryParameter.Create($"CommonId{i}", id))
                                        .ToArray();

                                        // A null common id list tells the SQL builder that no tag
                                        // filter applies. An empty sequence is never passed.
                                        EnumerateFirstLastActivities(
                                            connection,
                                            _activityDatabaseProvider.GetFirstLastActivitiesFromTagsSql(
                                                reportIdParameters.Select((p) => p.Name),
                                                commonIdParameters.Any() ? commonIdParameters.Select((p) => p.Name) : null,
                                                inverse),
                                            reportIdParameters.Concat(commonIdParameters).ToArray())
                                        .Each(t =>
                                            {
                                                // Add throws if a publish key is already present.
                                                // This relies on each report id appearing at most
                                                // once in the query results.
                                                intervalByTimelinePublishKey
                                                    .Add(tagTimelinePublishKeyByReportId[t.Item1], t.Item2);
                                            });
                                    });
                            }
                        }
                    }

                    // Computer usage timelines fill the same dictionary as the tag timelines. A
                    // publish key that appears in both arrays and gets rows from both queries
                    // makes Add throw.
                    var cuTimelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, computerUsageTimelinePublishKey, cancellationToken).ConfigureAwait(false);
                    if (cuTimelinePublishKeyByReportId.Any())
                    {
                        // No tag filter applies to computer usage timelines. Every resolved report
                        // is queried.
                        using (Profiler.Task("EnumerateFirstLastActivities.ComputerUsage"))
                        {
                            cuTimelinePublishKeyByReportId
                                .Keys.Batch(SqlSettings.ParameterBatchSize)
                                .Each(batchReportIds =>
                                {
                                    var reportIdParameters = batchReportIds
                                    .Select((r, i) => DbQueryParameter.Create($"ReportId{i}", r))
                                    .ToArray();

                                    EnumerateFirstLastActivities(
                                        connection,
                                        _activityDatabaseProvider.GetFirstLastActivitiesSql(
                                            reportIdParameters.Select((p) => p.Name), computerUsage: true),
                                        reportIdParameters)
                                    .Each(t =>
                                        {
                                            // Only report ids returned by the query are keyed. A
                                            // timeline with no activities gets no entry instead of
                                            // an empty interval.
                                            intervalByTimelinePublishKey
                                                .Add(cuTimelinePublishKeyByReportId[t.Item1], t.Item2);
                                        });
                                });
                        }
                    }

                    return intervalByTimelinePublishKey;
                }
            }
        }

        /// <summary>
        /// Gets up to 100 most recent group lists for each timeline sorted by group list's "LastModified" property.
        /// </summary>
        /// <param name="timelinePublishKeys">Timeline publish keys.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>Group lists by the timeline publish key.</returns>
        /// <remarks>
        /// For each group list returned list will contain information about timeline itself,
        /// duration of activities assigned to the group list and "last seen" date.
        /// </remarks>
        public async Task<Dictionary<string, RecentGroupListDbView[]>> GetLatestGroupListsAsync(
            string[] timelinePublishKeys,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + ".GetLatestGroupLists"))
            {
                using (var connection = await _database
                    .OpenConnectionAsync(cancellationToken)
                    .ConfigureAwait(false))
                {
                    // Publish keys that do not resolve to a report id are dropped silently and
                    // never appear in the result.
                    var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(
                        connection,
                        timelinePublishKeys,
                        cancellationToken).ConfigureAwait(false);

                    var result = new Dictionary<string, RecentGroupListDbView[]>();
                    // Returns early when no keys resolved, so no query is built with an empty id
                    // list.
                    if (!timelinePublishKeyByReportId.Any())
                    {
                        return result;
                    }

                    // Uses the same batching of 100 report ids per statement as the other queries.
                    foreach (var batchReportIds in timelinePublishKeyByReportId.Keys.Batch(SqlSettings.ParameterBatchSize))
                    {
                        var reportIdParameters = batchReportIds
                        .Select((r, i) => DbQueryParameter.Create($"ReportId{i}", r))
                        .ToArray();

                        // Rows with a null group list id in column 1 are dropped before the view
                        // is built, so AsInt32 never sees a null there.
                        connection
                        .EnumerateValues(
                            _activityDatabaseProvider
                            .GetLatestGroupListSql(reportIdParameters.Select((p) => p.Name)),
                            reportIdParameters)
                        .Where((r) => !r[1].IsNull())
                        .Select((r) => new
                        {
                            ReportId = r[0].AsInt32(),
                            RecentGroupListDbView = new RecentGroupListDbView(
                            r[0].AsInt32(),
                            r[1].AsInt32(),
                            r[2].AsString(),
                            r[3].AsString(),
                            r[4].AsInt32())
                        })
                        .GroupBy((x) => x.ReportId, (x) => x.RecentGroupListDbView)
                        .Each((g) => result.Add(timelinePublishKeyByReportId[g.Key], g.ToArray()));
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Gets used group list identifiers.
        /// </summary>
        /// <param name="timelinePublishKey">Timeline publish key.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>Identifiers of the <see cref="ActivityReportGroupList"/>s in use by activities in the given timeline.</returns>
        public async Task<int[]> GetUsedGroupListIdsAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + "." + nameof(GetUsedGroupListIdsAsync)))
            {
                using (var connection = await _database
                    .OpenConnectionAsync(cancellationToken)
                    .ConfigureAwait(false))
                {
                    // An unknown publish key returns an empty array instead of throwing.
                    var reportId = await GetReportIdAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false);
                    if (reportId == null)
                    {
                        return new int[0];
                    }

                    // The query below runs synchronously, so cancellation is checked once just
                    // before it starts.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Null group list ids are filtered out. Duplicates are not, so whether the
                    // array is distinct depends on the SQL.
                    return connection
                        .EnumerateValues(_activityDatabaseProvider.GetUsedGroupListIdsSql(), DbQueryParameter.Create("ReportId", reportId))
                        .Select((row) => row[0].AsNullableInt32())
                        .Where((a) => a.HasValue)
                        .Select((glId) => glId.Value)
                        .ToArray();
                }
            }
        }

        /// <summary>
        /// Gets group lists usage summary.
        /// </summary>
        /// <param name="timelinePublishKey">Timeline publish key.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>Group lists usage summaries</returns>
        public async Task<ActivityReportGroupListUsageSummary[]> GetGroupListUsageSummary(
            string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + "." + nameof(GetGroupListUsageSummary)))
            {
                using (var connection = await _database
                    .OpenConnectionAsync(cancellationToken)
                    .ConfigureAwait(false))
                {
                    var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(
                        connection,
                        new[] { timelinePublishKey },
                        cancellationToken).ConfigureAwait(false);

                    // Anything other than exactly one resolved report, including an unknown key,
                    // yields an empty array.
                    if (timelinePublishKeyByReportId.Values.Count != 1)
                    {
                        return Enumerable.Empty<ActivityReportGroupListUsageSummary>().ToArray();
                    }

                    var parameters = DbQueryParameter.Create(
                        "ReportId", timelinePublishKeyByReportId.Keys.Single());

                    // ToDictionary throws if a common group list id appears twice in the query
                    // result.
                    var commonGroupListIdMap = connection
                        .EnumerateValues(
                            _activityDatabaseProvider.GetCommonGroupListIdMapSql(),
                            parameters)
                        .Select((r) => new
                        {
                            CommonGroupListId = r[0].AsInt32(),
                            GroupListId = r[1].AsInt32()
                        })
                        .ToDictionary((x) => x.CommonGroupListId, (x) => x.GroupListId);

                    var usageCountByGroupListId = connection
                        .EnumerateValues(
                            _activityDatabaseProvider.GetGroupListUsageCountSql(),
                            parameters)
                        .Select((r) => new
                        {
                            GroupListId = r[0].AsInt32(),
                            UsageCount = r[1].AsInt32()
                        })
                        .ToDictionary((x) => x.GroupListId, (x) => x.UsageCount);

                    // Each time summary row is mapped through two lookups. A common id missing
                    // from the id map, or a group list with no usage count row, throws
                    // KeyNotFoundException. The three queries must therefore cover the same group
                    // lists.
                    return connection
                        .EnumerateValues(
                            _activityDatabaseProvider.GetCommonGroupListUsageTimeSummarySql(),
                            parameters)
                        .Select((r) => new
                        {
                            CommonGroupListId = r[0].AsInt32(),
                            LastUsed = r[1].AsDateTime(),
                            TotalSeconds = r[2].AsInt64()
                        })
                        .Select((r) =>
                        {
                            var groupListId = commonGroupListIdMap[r.CommonGroupListId];
                            var usageCount = usageCountByGroupListId[groupListId];

                            return new ActivityReportGroupListUsageSummary(
                                groupListId,
                                r.TotalSeconds,
                                r.LastUsed,
                                usageCount);
                        })
                        .ToArray();
                }
            }
        }

        /// <summary>
        /// Gets common group lists by the group type and start of the group list key.
        /// </summary>
        /// <param name="reportGroupType">Group type.</param>
        /// <param name="keyStart">Start of the group list key.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>Found common group lists.</returns>
        public async Task<ActivityReportCommonGroupList[]> GetCommonGroupListsAsync(ReportGroupType reportGroupType, string keyStart, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + ".GetCommonGroupLists (reportGroupType)"))
            {
                using (var connection = await _database
                    .OpenConnectionAsync(cancellationToken)
                    .ConfigureAwait(false))
                {
                    // The single key start is passed in as a one-element filter array.
                    return GetCommonGroupLists(connection, reportGroupType, new[] { keyStart });
                }
            }
        }

        /// <summary>
        /// Gets common group lists by the identifiers.
        /// </summary>
        /// <param name="commonIds">Common identifiers for the common group lists.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>Found common group lists.</returns>
        public async Task<ActivityReportCommonGroupList[]> GetCommonGroupListsAsync(IEnumerable<int> commonIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + ".GetCommonGroupLists (commonIds)"))
            {
                if (commonIds == null)
                {
                    throw new ArgumentNullException(nameof(commonIds));
                }

                // To reduce database load the cache is checked first.

                var notCachedCommonIds = new List<int>();
                var groupLists = new Dictionary<int, ActivityReportCommonGroupList>();
                // Distinct is needed here. Without it, a repeated id that is already cached would
                // make groupLists.Add throw.
                foreach (int commonId in commonIds.Distinct())
                {
                    var groupList = _activityReportCache.GetCommonGroupListByCommonId(commonId);
                    if (groupList == null)
                    {
                        // Common group list is not in the cache yet, thus focusing to the database.
                        notCachedCommonIds.Add(commonId);
                        continue;
                    }
                    else
                    {
                        groupLists.Add(groupList.CommonId, groupList);
                    }
                }

                using (var connection = await _database
                    .OpenConnectionAsync(cancellationToken)
                    .ConfigureAwait(false))
                {
                    // ToArray fully reads the database rows before the cache is updated. The
                    // ContainsKey check guards against the query returning the same common id
                    // twice.
                    EnumerateCommonGroupLists(connection, notCachedCommonIds)
                        .ToArray()
                        .Each((groupList) =>
                        {
                            if (!groupLists.ContainsKey(groupList.CommonId))
                            {
                                groupLists.Add(groupList.CommonId, groupList);
                                _activityReportCache.UpdateCommonGroupList(groupList);
                            }
                        });

                    // The result order follows the dictionary, not the order of the ids passed in.
                    // Ids found neither in the cache nor in the database are simply absent.
                    return groupLists.Values.ToArray();
                }
            }
        }

        /// <summary>
        /// Gets common groups by the identifiers.
        /// </summary>
        /// <param name="commonIds">Common identifiers for the common groups.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>Found common groups.</returns>
        public async Task<ActivityReportCommonGroup[]> GetCommonGroupsAsync(IEnumerable<int> commonIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + ".GetCommonGroups (commonIds)"))
            {
                if (commonIds == null)
                {
                    throw new ArgumentNullException(nameof(commonIds));
                }

                // To reduce database load the cache is checked first.

                var notCachedCommonIds = new List<int>();
                var groups = new Dictionary<int, ActivityReportCommonGroup>();
                // Like the group list overload, the ids are deduplicated, so a repeated id is read once.
                foreach (int commonId in commonIds.Distinct())
                {
                    var group = _activityReportCache.GetCommonGroupByCommonId(commonId);
                    if (group == null)
                    {
                        // Common group is not in the cache yet, thus focusing to the database.
                        notCachedCommonIds.Add(commonId);
                        continue;
                    }
                    else
                    {
                        groups.Add(group.CommonId, group);
                    }
                }

                using (var connection = await _database
                    .OpenConnectionAsync(cancellationToken)
                    .ConfigureAwait(false))
                {
                    EnumerateCommonGroups(connection, notCachedCommonIds)
                        .ToArray()
                        .Each((group) =>
                        {
                            if (!groups.ContainsKey(group.CommonId))
                            {
                                groups.Add(group.CommonId, group);
                                _activityReportCache.UpdateCommonGroup(group);
                            }
                        });

                    return groups.Values.ToArray();
                }
            }
        }

        /// <summary>
        /// Gets common groups by the group type and keys.
        /// </summary>
        /// <param name="groupType">Group type.</param>
        /// <param name="keys">Group keys for the common groups.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>Found common groups.</returns>
        public async Task<ActivityReportCommonGroup[]> GetCommonGroupsAsync(ReportGroupType groupType, IEnumerable<string> keys, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + ".GetCommonGroups (groupType)"))
            {
                if (keys == null)
                {
                    throw new ArgumentNullException(nameof(keys));
                }

                // To reduce database load the cache is checked first.

                var notCachedKeyHashes = new List<string>();
                var groups = new Dictionary<string, ActivityReportCommonGroup>();
                // The cache and the database are both looked up by the hash of each key, not the
                // raw key. Duplicate keys that are already cached make groups.Add throw.
                foreach (var keyHash in keys.Select((k) => ReportHelper.CreateKeyHash(k)))
                {
                    var group = _activityReportCache.GetCommonGroupByKeyHash(keyHash);
                    if (group == null)
                    {
                        // Key hash is not in the cache yet, thus focusing to the database.
                        notCachedKeyHashes.Add(keyHash);
                        continue;
                    }
                    else
                    {
                        // The result is keyed by hash, so different keys that share a hash
                        // collapse into one entry.
                        groups.Add(keyHash, group);
                    }
                }

                using (var connection = await _database
                    .OpenConnectionAsync(cancellationToken)
                    .ConfigureAwait(false))
                {
                    // Cache lookup by hash ignores groupType, while the database query filters on
                    // it. A cached group of another type can therefore be returned.
                    EnumerateCommonGroups(connection, groupType, notCachedKeyHashes)
                        .ToArray()
                        .Each((group) =>
                        {
                            if (!groups.ContainsKey(group.CommonKey.KeyHash))
                            {
                                groups.Add(group.CommonKey.KeyHash, group);
                                _activityReportCache.UpdateCommonGroup(group);
                            }
                        });

                    return groups.Values.ToArray();
                }
            }
        }

        /// <summary>
        /// Gets the active working times grouped by the specified column in the query result.
        /// </summary>
        /// <param name="timelinePublishKeys">Timeline publish keys.</param>
        /// <param name="commonIds">Common identifiers of the common groups in use.</param>
        /// <param name="fromDate">Start date.</param>
        /// <param name="toDate">End date.</param>
        /// <param name="hoursOfDay">Hours of the day.</param>
        /// <param name="daysOfWeek">Days of the week.</param>
        /// <param name="shiftDayStart">Day shift start.</param>
        /// <param name="returnColumn">Column to group by query times by.</param>
        /// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
        /// <returns>Active working times grouped by the specified column in the query result.</returns>
        public async Task<QueryTimeRow[]> GetQueryTimesAsync(string[] timelinePublishKeys, int[] commonIds, Date fromDate, Date toDate, int[] hoursOfDay, DayOfWeek[] daysOfWeek, int shiftDayStart, QueryTimeColumn returnColumn, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(SqlActivityReportDatabase) + ".GetQueryTimes"))
            {
                var result = new List<QueryTimeRow>();

                // A null commonIds passes this check and means no group filter. An empty array
                // returns nothing. timelinePublishKeys must be non-null.
                if (
                    timelinePublishKeys.Any() == false ||
                    commonIds?.Length == 0)
                {
                    return new QueryTimeRow[0];
                }

                // A per-day-of-week query is needed when days are filtered or when results are
                // grouped by hour or by date. Both of these require the day split.
                var queryByDayOfWeek =
                    !daysOfWeek.IsAllDaysOfWeek() ||
                    returnColumn is QueryTimeColumn.HourOfDay ||
                    returnColumn is QueryTimeColumn.Date;

                var hourQueryByTable = _commonReportingQueries.GetHourQueryByTable(fromDate, toDate, queryByDayOfWeek, shiftDayStart);
                var selectAndGroupByColumns = GetSelectAndGroupByColumns(returnColumn);
                using (var connection = await _database
                    .OpenConnectionAsync(cancellationToken)
                    .ConfigureAwait(false))
                {
                    var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(
                        connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);

                    // The row factory resolves report ids through the map built below. A returned
                    // report id outside that map throws KeyNotFoundException.
                    var createQueryTimeRow = GetCreateQueryTimeRowFunc(returnColumn, (id) => timelinePublishKeyByReportId[id]);

                    // The hour table parameters are built once and reused for every batch. Report
                    // ids, common ids, hours and days go to the SQL builder directly, not as
                    // parameters.
                    var queryByTableWithParameters = GetHourQueryByTableWithParameters(hourQueryByTable);
                    foreach (var batchReportIds in timelinePublishKeyByReportId.Keys.Batch(100))
                    {
                        using (Profiler.Task("GetQueryTimesSql"))
                        {
                            var sql = _activityDatabaseProvider.GetQueryTimesSql(
                                batchReportIds, selectAndGroupByColumns.Item1, selectAndGroupByColumns.Item2,
                                queryByTableWithParameters.Item1, commonIds, hoursOfDay, daysOfWeek, shiftDayStart);

                            // Rows from all batches are appended to one list without merging, so
                            // the same group value can appear once per batch.
                            connection.EnumerateValues(sql, queryByTableWithParameters.Item2).Each(r =>
                            {
                                result.Add(createQueryTimeRow(r));
                            });
                        }
                    }

                    return result.ToArray();
                }
            }
        }

        #endregion
    }
}
