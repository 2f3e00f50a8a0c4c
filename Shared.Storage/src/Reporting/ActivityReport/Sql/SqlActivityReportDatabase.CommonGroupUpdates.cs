/*
 * Keeps the shared ("common") group and group-list ids of an activity report in step with a report
 * update, inside one database transaction. UpdateCommonGroupListsAsync writes common group-list
 * rows, inserting new ones under sequence ids and updating existing ones. It returns a
 * common-key-to-id map and defers the matching cache update until commit. UpdateGroupCommonIds and
 * UpdateGroupListCommonIds fill in any keys that map lacks by lookup, then stamp the ids onto
 * cached entities, update records and activities. When an updated group's or group list's key
 * changes, the MoveGroup* methods move its stored times from the old common id to the new one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Databases;
using Shared.Storage.Sequences;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public partial class SqlActivityReportDatabase : IActivityReportDatabase
    {
        private async Task<Dictionary<ActivityReportCommonKey, int>> UpdateCommonGroupListsAsync(IDatabaseTransaction transaction, ReportUpdate update, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UpdateCommonGroupLists"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Maps each written common key to its id. Add throws if the same key comes through
                // twice.
                Dictionary<ActivityReportCommonKey, int> commonIdByCommonKey = new Dictionary<ActivityReportCommonKey, int>();
                var commonGroupListUpdates = CreateCommonGroupListUpdates(transaction, update, cancellationToken);
                foreach (ActivityReportCommonGroupList commonGroupList in commonGroupListUpdates)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A CommonId of 0 marks a list with no stored row yet. It gets an id from the
                    // sequence (step 1) and is inserted. Any other value is updated in place.
                    if (commonGroupList.CommonId == 0)
                    {
                        int commonId = await _sequence.GetNextValueAsync(transaction, "GroupReport/CommonGroupList/Id", 1, false, cancellationToken).ConfigureAwait(false);
                        await transaction.InsertRowsAsync(_activityDatabaseProvider.CommonGroupListTable, new[] { DbRow.Create(
                                commonId, commonGroupList.CommonKey.ReportGroupType, commonGroupList.CommonKey.KeyHash,
                                commonGroupList.Key, commonGroupList.Name, commonGroupList.Color, commonGroupList.IsBillable,
                                commonGroupList.Key.ToUpperKey()) },
                            cancellationToken).ConfigureAwait(false);

                        // Writes the new id back onto the object, so the map below and the
                        // after-commit cache update both see the stored id rather than 0.
                        commonGroupList.CommonId = commonId;
                    }
                    else
                    {
                        int changes = await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.UpdateCommonGroupListSql(),
                            new[]
                            {
                                DbQueryParameter.Create("CommonId", commonGroupList.CommonId),
                                DbQueryParameter.Create("ReportGroupType", commonGroupList.CommonKey.ReportGroupType),
                                DbQueryParameter.Create("KeyHash", commonGroupList.CommonKey.KeyHash),
                                DbQueryParameter.Create("Key", commonGroupList.Key),
                                DbQueryParameter.Create("Name", commonGroupList.Name),
                                DbQueryParameter.Create("Color", commonGroupList.Color),
                                DbQueryParameter.Create("IsBillable", commonGroupList.IsBillable),
                                DbQueryParameter.Create("UpperKey", commonGroupList.Key.ToUpperKey())
                            },
                            cancellationToken).ConfigureAwait(false);

                        // An update must touch exactly one row. If it touches none, the row with
                        // that CommonId is gone, so the method throws and the transaction does not
                        // go ahead on stale data.
                        if (changes != 1)
                        {
                            throw new DBConcurrencyException();
                        }
                    }
                    commonIdByCommonKey.Add(commonGroupList.CommonKey, commonGroupList.CommonId);
                }

                if (commonGroupListUpdates.Any())
                {
                    // The cache is only changed once the transaction commits, so a rollback does
                    // not leave cached lists that were never stored.
                    transaction.ExecuteAfterCommit(() =>
                    {
                        commonGroupListUpdates.Each(gl => _activityReportCache.UpdateCommonGroupList(gl));
                    });
                }

                return commonIdByCommonKey;
            }
        }

        /// <summary>
        /// Sets CommonId on every group the update touches and CommonGroupId on its activities.
        /// commonIdByCommonKey is read and also extended with ids found by lookup.
        /// </summary>
        private void UpdateGroupCommonIds(IDatabaseTransaction transaction, ActivityReportUpdate update, byte[] commonReportGroupTypes, 
            Dictionary<ActivityReportCommonKey, int> commonIdByCommonKey, CancellationToken cancellationToken)
        {
            // Collects the created and updated groups plus the groups named by created or updated
            // activities. It resolves each through GroupCache, whose indexer needs an entry for
            // every id, and keeps only the common group types. A group can appear more than once;
            // assigning its id again does no harm.
            var actUpdateGroupsWithAssignedCommonGroupIds = update.ReportUpdate.CreateGroups.Concat(update.ReportUpdate.UpdateGroups)
                .Select(g => g.GroupId)
                .Concat(update.CreateActivities.Concat(update.UpdateActivities).Where(a => a.GroupId != null).Select(a => a.GroupId.Value))
                .Select(id => update.ReportUpdate.EntityCache.GroupCache[id])
                .Where(g => commonReportGroupTypes.Contains(g.ReportGroupType))
                .Select(g => new { CommonKey = new ActivityReportCommonKey(g), Group = g })
                .ToArray();

            // Only keys not already in the map are looked up, such as groups whose common rows
            // were not written in this update.
            var needCommonIdsKeys = actUpdateGroupsWithAssignedCommonGroupIds
                .Select(x => x.CommonKey)
                .Where(k => !commonIdByCommonKey.ContainsKey(k)).ToArray();
            if (needCommonIdsKeys.Any())
            {
                GetCommonGroupIds(transaction, needCommonIdsKeys, cancellationToken).Each(k => commonIdByCommonKey.Add(k.Key, k.Value));
            }

            // GetValueOrDefault leaves CommonId at 0 for a key the lookup did not return.
            actUpdateGroupsWithAssignedCommonGroupIds.Each(x => x.Group.CommonId = commonIdByCommonKey.GetValueOrDefault(x.CommonKey));
            
            // Copies the id from the cached group onto each create/update record. Groups of
            // non-common types keep whatever CommonId the cache already held.
            update.ReportUpdate.CreateGroups.Concat(update.ReportUpdate.UpdateGroups)
                .Each(g => g.CommonId = update.ReportUpdate.EntityCache.GroupCache[g.GroupId].CommonId);
            
            // An activity with no group gets a null CommonGroupId, not 0.
            update.CreateActivities.Concat(update.UpdateActivities)
                .Each(a => a.CommonGroupId = a.GroupId == null ? null : update.ReportUpdate.EntityCache.GroupCache[a.GroupId.Value].CommonId);
        }

        /// <summary>
        /// Does for group lists what UpdateGroupCommonIds does for groups, using GroupListCache,
        /// GetCommonGroupListIds and the activities' GroupListId / CommonGroupListId.
        /// </summary>
        private void UpdateGroupListCommonIds(IDatabaseTransaction transaction, ActivityReportUpdate update, byte[] commonReportGroupTypes, 
            Dictionary<ActivityReportCommonKey, int> commonIdByCommonKey, CancellationToken cancellationToken)
        {
            var actUpdateGroupListsWithAssignedCommonGroupIds = update.ReportUpdate.CreateGroupLists.Concat(update.ReportUpdate.UpdateGroupLists)
                .Select(g => g.GroupListId)
                .Concat(update.CreateActivities.Concat(update.UpdateActivities).Where(a => a.GroupListId != null).Select(a => a.GroupListId.Value))
                .Select(id => update.ReportUpdate.EntityCache.GroupListCache[id])
                .Where(g => commonReportGroupTypes.Contains(g.ReportGroupType))
                .Select(gl => new { CommonKey = new ActivityReportCommonKey(gl), GroupList = gl })
                .ToArray();

            var needCommonIdsKeys = actUpdateGroupListsWithAssignedCommonGroupIds
                .Select(x => x.CommonKey)
                .Where(k => !commonIdByCommonKey.ContainsKey(k)).ToArray();
            if (needCommonIdsKeys.Any())
            {
                GetCommonGroupListIds(transaction, needCommonIdsKeys, cancellationToken).Each(k => commonIdByCommonKey.Add(k.Key, k.Value));
            }

            actUpdateGroupListsWithAssignedCommonGroupIds.Each(x => x.GroupList.CommonId = commonIdByCommonKey.GetValueOrDefault(x.CommonKey));
            
            update.ReportUpdate.CreateGroupLists.Concat(update.ReportUpdate.UpdateGroupLists)
                .Each(g => g.CommonId = update.ReportUpdate.EntityCache.GroupListCache[g.GroupListId].CommonId);
            
            update.CreateActivities.Concat(update.UpdateActivities)
                .Each(a => a.CommonGroupListId = a.GroupListId == null ? null : update.ReportUpdate.EntityCache.GroupListCache[a.GroupListId.Value].CommonId);
        }

        private async Task MoveGroupTimesAsync(IDatabaseTransaction transaction, int reportId, ActivityReportUpdate update, CancellationToken cancellationToken)
        {
            using (Profiler.Task("MoveGroupTimesAsync"))
            {
                // Pairs each updated group's old key with a key built from its new state.
                // OldGroupKeys must hold an entry for every updated GroupId.
                var updateGroupOldAndNewKeys = update.ReportUpdate.UpdateGroups
                    .Select(g => Tuple.Create(update.OldGroupKeys[g.GroupId], new ActivityReportCommonKey(g))).ToArray();

                // GetCommonGroupIds is handed in as the lookup, so the shared routine can serve
                // both groups and group lists.
                await MoveGroupTimesAsync(transaction, reportId, updateGroupOldAndNewKeys,
                    keys => GetCommonGroupIds(transaction, keys, cancellationToken), cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task MoveGroupListTimesAsync(IDatabaseTransaction transaction, int reportId, ActivityReportUpdate update, CancellationToken cancellationToken)
        {
            using (Profiler.Task("MoveGroupListTimesAsync"))
            {
                // Pairs each updated group list's old key from OldGroupListKeys with its new key.
                var updateGroupOldAndNewKeys = update.ReportUpdate.UpdateGroupLists
                    .Select(g => Tuple.Create(update.OldGroupListKeys[g.GroupListId], new ActivityReportCommonKey(g))).ToArray();

                await MoveGroupTimesAsync(transaction, reportId, updateGroupOldAndNewKeys,
                    keys => GetCommonGroupListIds(transaction, keys, cancellationToken), cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task MoveGroupTimesAsync(IDatabaseTransaction transaction, int reportId,
            Tuple<ActivityReportCommonKey, ActivityReportCommonKey>[] oldAndNewKeys, Func<ActivityReportCommonKey[], IEnumerable<KeyValuePair<ActivityReportCommonKey, int>>> getCommonIds, CancellationToken cancellationToken)
        {
            using (Profiler.Task("MoveGroupTimesAsync.Do"))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // For example, (type 1, hash A) to (type 2, hash A) is a type change. (1, A) to
                // (1, B) is a same-type key change. (1, A) to (1, A) lands in neither set and is
                // left alone.
                var groupTypeChanged = oldAndNewKeys
                    .Where(g => g.Item1.ReportGroupType != g.Item2.ReportGroupType).ToArray();
                var updatesWithChangedKeys = oldAndNewKeys
                    .Where(g => g.Item1.ReportGroupType == g.Item2.ReportGroupType && g.Item1.KeyHash != g.Item2.KeyHash).ToArray();

                // If no key changed, the method returns before any lookup or SQL is run.
                if (!groupTypeChanged.Any() && !updatesWithChangedKeys.Any())
                {
                    return;
                }

                // Old and new keys are resolved in a single lookup.
                ActivityReportCommonKey[] allKeys = groupTypeChanged.Concat(updatesWithChangedKeys)
                    .SelectMany(c => new[] {c.Item1, c.Item2}).ToArray();

                // The indexers below throw KeyNotFoundException for any old or new key the lookup
                // did not return.
                var commonGroupIds = getCommonIds(allKeys).ToDictionary();


                // A type change needs both group types, because copying and deleting times depend
                // on the type as well as the common id.
                foreach (var group in groupTypeChanged)
                {
                    byte oldGroupType = group.Item1.ReportGroupType;
                    int oldCommonGroupId = commonGroupIds[group.Item1];
                    byte newGroupType = group.Item2.ReportGroupType;
                    int newCommonGroupId = commonGroupIds[group.Item2];
                        
                    await MoveGroupTimesToNewGroupTypeAsync(transaction, reportId, oldGroupType, oldCommonGroupId, newGroupType, newCommonGroupId, cancellationToken).ConfigureAwait(false);
                }

                // When only the key hash changes, the type is the same on both sides, so only the
                // new type is passed with the two ids.
                foreach (var group in updatesWithChangedKeys)
                {
                    byte newGroupType = group.Item2.ReportGroupType;
                    int oldCommonGroupId = commonGroupIds[group.Item1];
                    int newCommonGroupId = commonGroupIds[group.Item2];
                        
                    await MoveGroupTimesToNewCommonGroupAsync(transaction, reportId, newGroupType, oldCommonGroupId, newCommonGroupId, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// For each time-table rule, copies this report's time rows from the old type and common id
        /// to the new ones, then deletes the old rows. Copying comes first so the times exist under
        /// the new id before the old rows go, and both steps run in the caller's transaction.
        /// </summary>
        private async Task MoveGroupTimesToNewGroupTypeAsync(IDatabaseTransaction transaction, int reportId, byte oldGroupType, int oldCommonGroupId, byte newGroupType, int newCommonGroupId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            foreach (ActivityReportTimeTableRule timeTableRule in ActivityReportTimeTableRules.All)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await transaction.ExecuteNonQueryAsync(
                    _activityDatabaseProvider.CopyGroupTimesSql(timeTableRule, oldGroupType, newGroupType),
                    new[]
                    {
                        DbQueryParameter.Create("ReportId", reportId),
                        DbQueryParameter.Create("OldCommonId", oldCommonGroupId),
                        DbQueryParameter.Create("NewCommonId", newCommonGroupId)
                    },
                    cancellationToken).ConfigureAwait(false);

                // The delete is limited to the old group type and old common id, so the rows just
                // copied under the new type stay in place.
                cancellationToken.ThrowIfCancellationRequested();
                await transaction.ExecuteNonQueryAsync(
                    _activityDatabaseProvider.DeleteGroupTimesSql(timeTableRule, oldGroupType),
                    new[]
                    {
                        DbQueryParameter.Create("ReportId", reportId),
                        DbQueryParameter.Create("CommonId", oldCommonGroupId)
                    },
                    cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
