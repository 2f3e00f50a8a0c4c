/*
 * Applies a report update's time changes to the stored time tables within a caller-supplied
 * transaction, and builds the common-group records for the update. The two group wrappers resolve
 * each delta's common key to a numeric id, using GetCommonGroupIds or GetCommonGroupListIds. They
 * then pass the deltas to the shared UpdateGroupTimesAsync. That method works per group type and
 * per time table rule: it sums the deltas, reads the matching stored rows in parameter batches,
 * then deletes, updates and inserts. MoveGroupTimesToNewCommonGroupAsync merges every stored time
 * of one common id into another. Wherever a row count is checked and does not match, a
 * DBConcurrencyException is thrown and the remaining steps are skipped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public partial class SqlActivityReportDatabase : IActivityReportDatabase
    {
        /// <summary>
        /// For each time table rule, works in three steps. First, where both ids have a row for the
        /// same time part, the new row gets the sum of both. Second, the old row for each of those
        /// time parts is deleted. Third, the remaining old rows are moved to the new id. Deleting
        /// the overlapping old rows before the move means the move only sees old rows that have no
        /// counterpart under the new id.
        /// </summary>
        private async Task MoveGroupTimesToNewCommonGroupAsync(
            IDatabaseTransaction transaction,
            int reportId,
            byte reportGroupType,
            int oldCommonGroupId,
            int newCommonGroupId,
            CancellationToken cancellationToken
        )
        {
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var timeTableRule in ActivityReportTimeTableRules.All)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Each returned row holds the hour, the old id's seconds, the new id's seconds,
                // and a fourth column with the day of week only when the rule has one. The results
                // are copied into an array because they are read twice: once for the updates and
                // once for the deletions.
                var duplicates = transaction
                    .EnumerateValues(
                        _activityDatabaseProvider.GetGroupTimeDuplicatesSql(timeTableRule, reportGroupType),
                        DbQueryParameter.Create("ReportId", reportId),
                        DbQueryParameter.Create("OldCommonId", oldCommonGroupId),
                        DbQueryParameter.Create("NewCommonId", newCommonGroupId)
                    )
                    .Select(r => new
                    {
                        Hour = r[0].AsDateTime(),
                        DayOfWeek = timeTableRule.ContainsDayOfWeekColumn ? (int?) r[3].AsInt32() : null,
                        OldGroupTotalSeconds = r[1].AsInt32(),
                        NewGroupTotalSeconds = r[2].AsInt32()
                    })
                    .ToArray();

                foreach (var duplicate in duplicates)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // The new id's row is overwritten with the combined total. For example, 600
                    // seconds under the old id and 300 under the new id become 900 under the new
                    // id.
                    var affectedRows = await transaction.ExecuteNonQueryAsync(
                        new[]
                        {
                            _activityDatabaseProvider.UpdateGroupTimeQuery(
                                timeTableRule,
                                reportGroupType,
                                duplicate.OldGroupTotalSeconds + duplicate.NewGroupTotalSeconds,
                                reportId,
                                DateTime.SpecifyKind(duplicate.Hour, DateTimeKind.Unspecified),
                                duplicate.DayOfWeek,
                                newCommonGroupId)
                        },
                        cancellationToken
                    ).ConfigureAwait(false);

                    // Each update targets one existing row, so any count other than one means the
                    // row did not match as expected.
                    if (affectedRows != 1)
                    {
                        throw new DBConcurrencyException();
                    }
                }

                // Deletions are grouped by day of week because the delete statement takes a single
                // DayOfWeek value. The null key belongs to rules without a day column, and for
                // that key the parameter is left out. Hours are sent in batches of at most
                // ParameterBatchSize, named Hour0, Hour1 and so on.
                foreach (var duplicatesByDayOfWeek in duplicates.GroupBy(d => d.DayOfWeek))
                {
                    foreach (var duplicateHourBatch in duplicatesByDayOfWeek.Select(d => d.Hour).Batch(SqlSettings.ParameterBatchSize))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var parameters = duplicateHourBatch.Select((h, i) => DbQueryParameter.Create($"Hour{i}", h)).ToArray();

                        var affectedRows = await transaction.ExecuteNonQueryAsync(
                            _activityDatabaseProvider.DeleteGroupTimesSql(timeTableRule, reportGroupType, parameters.Select(p => p.Name)),
                            parameters
                                .Append(DbQueryParameter.Create("ReportId", reportId))
                                .Append(DbQueryParameter.Create("CommonId", oldCommonGroupId))
                                .Append(duplicatesByDayOfWeek.Key == null ? null : DbQueryParameter.Create("DayOfWeek", duplicatesByDayOfWeek.Key))
                                .Where(p => p != null)
                                .ToArray(),
                            cancellationToken
                        ).ConfigureAwait(false);

                        // Every hour in the batch was found as a duplicate above, so each one must
                        // delete exactly one row.
                        if (affectedRows != duplicateHourBatch.Length)
                        {
                            throw new DBConcurrencyException();
                        }
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                // The number of moved rows is not checked, since any number of rows may be left
                // after the duplicates are removed, including none.
                await transaction.ExecuteNonQueryAsync(
                    _activityDatabaseProvider.MoveGroupTimesSql(timeTableRule, reportGroupType),
                    new[]
                    {
                        DbQueryParameter.Create("ReportId", reportId),
                        DbQueryParameter.Create("OldCommonId", oldCommonGroupId),
                        DbQueryParameter.Create("NewCommonId", newCommonGroupId)
                    },
                    cancellationToken
                    ).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Applies the update's group time deltas, looking up their common ids as group ids within
        /// the same transaction and token.
        /// </summary>
        private async Task UpdateGroupTimesAsync(
            IDatabaseTransaction transaction,
            int reportId,
            ActivityReportUpdate update,
            CancellationToken cancellationToken
        )
        {
            await UpdateGroupTimesAsync(
                transaction,
                reportId,
                update.GroupTimeDeltas,
                keys => GetCommonGroupIds(transaction, keys, cancellationToken),
                cancellationToken
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Same as the group variant, but for group list deltas and common group list ids.
        /// </summary>
        private async Task UpdateGroupListTimesAsync(
            IDatabaseTransaction transaction,
            int reportId,
            ActivityReportUpdate update,
            CancellationToken cancellationToken
            )
        {
            await UpdateGroupTimesAsync(
                transaction,
                reportId,
                update.GroupListTimeDeltas,
                keys => GetCommonGroupListIds(transaction, keys, cancellationToken),
                cancellationToken
                ).ConfigureAwait(false);

        }

        /// <summary>
        /// Applies inserts and deletions to the hour-by-activity table. A null delta set means
        /// nothing changes for this report.
        /// </summary>
        private async Task UpdateActivityTimesByHourAsync(
            IDatabaseTransaction transaction,
            int reportId,
            ActivityTimeTableDeltas activityTimeTableDeltas,
            CancellationToken cancellationToken
        )
        {
            if (activityTimeTableDeltas == null)
            {
                return;
            }

            using (Profiler.Task($"UpdateActivityTimesByHourAsync"))
            {
                // Each inserted row is (reportId, hour, activityId), in that column order.
                var insertRows = activityTimeTableDeltas.Inserts
                    .Select(t => DbRow.Create(reportId, t.Hour, t.ActivityId))
                    .ToArray();

                var deletionQueries = activityTimeTableDeltas.Deletions
                    .Select(t => DbQuery.Create(
                        _activityDatabaseProvider.ActivityTimeTableByHourDeleteSql(),
                        DbQueryParameter.Create("ReportId", reportId),
                        DbQueryParameter.Create("Hour", t.Hour),
                        DbQueryParameter.Create("ActivityId", t.ActivityId)))
                    .ToArray();

                // Deletions run before inserts, so a row removed and added again for the same hour
                // and activity is written without the old row still present.
                if (deletionQueries.Any())
                {
                    using (Profiler.Task("DeleteActivityTimeByHour"))
                    {
                        var result = await transaction.ExecuteNonQueryAsync(deletionQueries, cancellationToken).ConfigureAwait(false);
                        // The total count affected by all deletion queries must equal the number
                        // of queries, so each deletion is expected to remove one row.
                        if (result != deletionQueries.Length)
                        {
                            throw new DBConcurrencyException($"Invalid number of deletes. Expected {deletionQueries.Length}, but was {result}.");
                        }
                    }
                }

                if (insertRows.Any())
                {
                    using (Profiler.Task("InsertActivityTimeByHour"))
                    {
                        await transaction
                            .InsertRowsAsync(_activityDatabaseProvider.ActivityTimeTableByHour(), insertRows, cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Shared path for group and group list time deltas. getCommonIds maps every delta's common
        /// key to its stored id. Deltas are split by report group type, and each type is then
        /// written to the table of every time table rule. In each table, deltas are summed per time
        /// part and common id and compared with the stored row. The outcome is a delete when the
        /// total reaches zero, an update when a row exists, or an insert when none does.
        /// </summary>
        private async Task UpdateGroupTimesAsync(
            IDatabaseTransaction transaction,
            int reportId,
            ActivityReportTimeDelta[] timeDeltas,
            Func<ActivityReportCommonKey[], IEnumerable<KeyValuePair<ActivityReportCommonKey, int>>> getCommonIds,
            CancellationToken cancellationToken
        )
        {
            using (Profiler.Task($"UpdateGroupTimesAsync"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // An empty delta array returns here, so getCommonIds is never called with no keys.
                if (!timeDeltas.Any())
                {
                    return;
                }

                // Every delta's common key must be present in the returned pairs, since the
                // dictionary indexer used in the grouping below throws for a missing key.
                var commonGroupIdByCommonKey = getCommonIds(
                    timeDeltas.Select(d => d.CommonKey).ToArray()
                ).ToDictionary();

                // The existing-times query filters only by report, hour and day of week, so its
                // rows can include other common ids. This set keeps only the ids touched by these
                // deltas.
                var commonGroupIds = commonGroupIdByCommonKey.Values.ToHashSet();

                var deltasByType = timeDeltas
                    .GroupBy(d => d.CommonKey.ReportGroupType)
                    .ToDictionary(g => g.Key, g => g.ToArray());

                foreach (var groupTypeDeltas in deltasByType)
                {
                    foreach (var timeTableRule in ActivityReportTimeTableRules.All)
                    {
                        using (Profiler.Task($"UpdateTable.{(ReportGroupType)groupTypeDeltas.Key}.{timeTableRule.TimeGrouping}"))
                        {
                            // The rule's GetTimePart maps each delta hour to the time part this
                            // table stores, and all deltas sharing a time part and common id are
                            // summed. For example, deltas of 120 and -30 for the same group and
                            // time part give one entry of 90.
                            var groupedTimes = groupTypeDeltas.Value
                                .GroupBy(d => new ActivityReportTimeKey(
                                    timeTableRule.GetTimePart(d.Hour),
                                    commonGroupIdByCommonKey[d.CommonKey]))
                                .Select(g => new ActivityReportTime(
                                    g.Key,
                                    g.Sum(d => d.DeltaSeconds))
                                )
                                .ToArray();

                            var existingTimes = new Dictionary<ActivityReportTimeKey, ActivityReportTime>();

                            using (Profiler.Task($"GetExistingTimes"))
                            {
                                // The read is split by day of week because the query takes one
                                // DayOfWeek value. Distinct hours are batched to keep within
                                // ParameterBatchSize.
                                foreach (var groupByDayOfWeek in groupedTimes.GroupBy(d => d.Key.TimePart.DayOfWeek))
                                {
                                    foreach (var hourBatch in groupByDayOfWeek.Select(d => d.Key.TimePart.Hour).Distinct().Batch(SqlSettings.ParameterBatchSize))
                                    {
                                        var parameters = hourBatch.Select((h, i) => DbQueryParameter.Create($"Hour{i}", h)).ToArray();

                                        var query = _activityDatabaseProvider.GetGroupTimesSql(
                                            timeTableRule,
                                            groupTypeDeltas.Key,
                                            parameters.Select(p => p.Name)
                                        );

                                        // Row columns are hour, common id, seconds, and day of
                                        // week when the rule has a day column. Dictionary.Add
                                        // requires every returned key to be unique, or it throws.
                                        transaction
                                            .EnumerateValues(query, parameters
                                                .Append(DbQueryParameter.Create("ReportId", reportId))
                                                .Append(groupByDayOfWeek.Key == null ? null : DbQueryParameter.Create("DayOfWeek", groupByDayOfWeek.Key))
                                                .Where(p => p != null)
                                                .ToArray()
                                            )
                                            .Select(r => new ActivityReportTime(
                                                new ActivityReportTimeKey(
                                                    new ActivityReportTimePart(r[0].AsDateTime(),
                                                        timeTableRule.ContainsDayOfWeekColumn ? (int?) r[3].AsInt32() : null),
                                                    r[1].AsInt32()),
                                                r[2].AsInt32()))
                                            .Where(t => commonGroupIds.Contains(t.Key.CommonId))
                                            .Each(t => existingTimes.Add(t.Key, t));
                                    }
                                }
                            }

                            var inserts = new List<DbRow>();
                            var updates = new List<Tuple<ActivityReportTime, int>>();
                            var deletions = new List<ActivityReportTime>();

                            // Each summed entry without a stored row becomes an insert. Otherwise
                            // the stored seconds and the delta are added together. For example,
                            // 300 stored plus -300 gives 0 and a deletion, while 300 plus -100
                            // gives an update to 200.
                            foreach (var t in groupedTimes)
                            {
                                var existing = existingTimes.GetValueOrDefault(t.Key);
                                if (existing == null)
                                {
                                    // The column order depends on whether the rule's table has a
                                    // day-of-week column. The hour is stored with an Unspecified
                                    // kind.
                                    inserts.Add(timeTableRule.ContainsDayOfWeekColumn
                                        ? DbRow.Create(reportId, DateTime.SpecifyKind(t.Key.TimePart.Hour, DateTimeKind.Unspecified), t.Key.TimePart.DayOfWeek, t.Key.CommonId, t.TotalSeconds)
                                        : DbRow.Create(reportId, DateTime.SpecifyKind(t.Key.TimePart.Hour, DateTimeKind.Unspecified), t.Key.CommonId, t.TotalSeconds)
                                    );
                                }
                                else
                                {
                                    var totalSeconds = existing.TotalSeconds + t.TotalSeconds;
                                    if (totalSeconds == 0)
                                    {
                                        deletions.Add(t);
                                    }
                                    else
                                    {
                                        updates.Add(Tuple.Create(t, totalSeconds));
                                    }
                                }
                            }

                            // Deletes, updates and inserts touch different keys in this table, and
                            // each batch is checked against its expected row count.
                            if (deletions.Any())
                            {
                                using (Profiler.Task($"DeleteGroupTime"))
                                {
                                    // The query index i goes into both the SQL text and the
                                    // parameter names, so several delete statements can run
                                    // together without parameter name clashes.
                                    var deleteQueries = deletions.Select((td, i) => DbQuery.Create(
                                            _activityDatabaseProvider.DeleteGroupTimeSql(timeTableRule, groupTypeDeltas.Key, i),
                                            GetKeyParameters(reportId, td.Key.TimePart.Hour, td.Key.TimePart.DayOfWeek, td.Key.CommonId, i).ToArray()
                                        ))
                                        .ToArray();

                                    var result = await transaction.ExecuteNonQueryAsync(deleteQueries, cancellationToken).ConfigureAwait(false);
                                    if (result != deleteQueries.Length)
                                    {
                                        throw new DBConcurrencyException($"Invalid number of deletes. Expected {deleteQueries.Length}, " +
                                                                         $"but was {result}.");
                                    }
                                }
                            }

                            if (updates.Any())
                            {
                                using (Profiler.Task($"UpdateGroupTime"))
                                {
                                    // Item2 holds the new total (stored seconds plus delta), not
                                    // the delta, so the update overwrites the stored value.
                                    var updateQueries = updates.Select((td, i) => _activityDatabaseProvider.UpdateGroupTimeQuery(
                                            timeTableRule,
                                            groupTypeDeltas.Key,
                                            td.Item2,
                                            reportId,
                                            td.Item1.Key.TimePart.Hour,
                                            td.Item1.Key.TimePart.DayOfWeek,
                                            td.Item1.Key.CommonId
                                        ))
                                        .ToArray();

                                    var result = await transaction.ExecuteNonQueryAsync(updateQueries, cancellationToken).ConfigureAwait(false);
                                    // Each update query targets one stored row, so the total
                                    // affected count must equal the number of queries.
                                    if (result != updateQueries.Length)
                                    {
                                        throw new DBConcurrencyException($"Invalid number of updates. Expected {updateQueries.Length}, " +
                                                                         $"but was {result}.");
                                    }
                                }
                            }

                            if (inserts.Any())
                            {
                                using (Profiler.Task($"InsertGroupTime"))
                                {
                                    // Inserted rows go to the table chosen by both the time rule
                                    // and the report group type.
                                    await transaction
                                        .InsertRowsAsync(_activityDatabaseProvider.GroupTimeTable(timeTableRule, groupTypeDeltas.Key), inserts.ToArray(),
                                            cancellationToken).ConfigureAwait(false);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one common-group record per distinct common key among the groups created or
        /// updated by this update. It returns an empty array when there are none. The group details
        /// come from the update's entity cache. The common id is the stored one, or 0 when the key
        /// has no id yet.
        /// </summary>
        private ActivityReportCommonGroup[] CreateCommonGroupUpdates(
            IDatabaseTransaction transaction,
            ReportUpdate update,
            CancellationToken cancellationToken
        )
        {
            // Each group id must appear only once across CreateGroups and UpdateGroups, since
            // ToDictionary below rejects duplicate keys. Every id must also be present in
            // GroupCache.
            var availableGroupIds = update.CreateGroups.Concat(update.UpdateGroups)
                .Select(g => g.GroupId)
                .ToArray();

            if (!availableGroupIds.Any())
            {
                return new ActivityReportCommonGroup[0];
            }

            //id => common key
            var commonGroupKeyByGroupId = availableGroupIds.ToDictionary(
                id => id,
                id => new ActivityReportCommonKey(update.EntityCache.GroupCache[id])
            );

            //common key => common id
            var commonGroupIds = GetCommonGroupIds(transaction,
                commonGroupKeyByGroupId.Values.ToArray(),
                cancellationToken
            ).ToDictionary();

            // When several groups share a common key, only the record built from the last of them
            // in CreateGroups-then-UpdateGroups order is kept.
            return availableGroupIds
                .Select(id => new
                {
                    Group = update.EntityCache.GroupCache[id],
                    CommonGroupKey = commonGroupKeyByGroupId[id],
                    CommonGroupId = commonGroupIds.GetValueOrDefault(commonGroupKeyByGroupId[id])
                })
                .Select(x => new ActivityReportCommonGroup
                {
                    CommonId = x.CommonGroupId,
                    CommonKey = x.CommonGroupKey,
                    GroupType = x.Group.GroupType,
                    Key = x.Group.Key,
                    Name = x.Group.Name,
                    IsBillable = x.Group.IsBillable,
                    Color = x.Group.Color,
                    Icon16 = x.Group.Icon16,
                    Icon32 = x.Group.Icon32
                })
                .GroupBy(g => g.CommonKey)
                .Select(g => g.Last())
                .ToArray();
        }
    }
}
