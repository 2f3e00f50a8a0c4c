/*
 * Looks up the stored common ids of activity report groups and group lists, and the report ids of
 * timeline publish keys. CreateCommonGroupListUpdates builds one common group list record per
 * common key from the group lists an update creates or changes, and fills in the ids that
 * GetCommonGroupListIds finds. The lookup methods are lazy iterators: they query the database in
 * parameter-sized batches only as the caller enumerates them. Report id lookups go through the
 * shared reporting database, filtered by this report's name.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Reporting.Sql;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public partial class SqlActivityReportDatabase : IActivityReportDatabase
    {
        // common

        private static readonly string ReportName = ReportNames.Get<ActivityReportGenerator>();

        /// <summary>
        /// Builds the common group list rows for a ReportUpdate, carrying over any CommonId already
        /// stored for the same common key; an update with no created or changed group lists yields
        /// an empty array without querying.
        /// </summary>
        private ActivityReportCommonGroupList[] CreateCommonGroupListUpdates(IDatabaseTransaction transaction, ReportUpdate update, CancellationToken cancellationToken)
        {
            // Created lists come before updated ones, so the GroupBy/Last step below prefers an
            // updated list over a created one with the same common key. Ids must be unique across
            // both lists, because ToDictionary throws on a duplicate.
            var ids = update.CreateGroupLists.Concat(update.UpdateGroupLists).Select(g => g.GroupListId).ToArray();

            if (!ids.Any())
                return new ActivityReportCommonGroupList[0];

            var commonKeyByGroupListId = ids.ToDictionary(id => id, id => new ActivityReportCommonKey(update.EntityCache.GroupListCache[id]));
            // A key with no stored row is missing from this dictionary, so GetValueOrDefault below
            // gives it CommonId 0, the int default.
            var commonGroupListIds = GetCommonGroupListIds(transaction, commonKeyByGroupListId.Values.ToArray(), cancellationToken).ToDictionary();

            return ids
                .Select(id => new
                {
                    GroupList = update.EntityCache.GroupListCache[id],
                    CommonKey = commonKeyByGroupListId[id],
                    CommonGroupListId = commonGroupListIds.GetValueOrDefault(commonKeyByGroupListId[id])
                })
                .Select(x => new ActivityReportCommonGroupList
                {
                    CommonId = x.CommonGroupListId,
                    CommonKey = x.CommonKey,
                    Key = x.GroupList.Key,
                    Name = x.GroupList.Name,
                    Color = x.GroupList.Color,
                    IsBillable = x.GroupList.IsBillable
                })
                .GroupBy(g => g.CommonKey)
                .Select(g => g.Last())
                .ToArray();
        }

        /// <summary>
        /// Yields the key-column parameters of one row, with queryIndex appended to each name so
        /// several rows' parameters can share one command. Index 3 gives "ReportId3", "Hour3" and
        /// so on, and a null index gives the bare names.
        /// </summary>
        private static IEnumerable<DbQueryParameter> GetKeyParameters(int reportId, DateTime hour, int? dayOfWeek, int commonId, int? queryIndex)
        {
            yield return DbQueryParameter.Create($"ReportId{queryIndex}", reportId);
            yield return DbQueryParameter.Create($"Hour{queryIndex}", hour);
            // DayOfWeek is only added when a value is given, so the SQL that uses these parameters
            // must match whichever form is produced.
            if (dayOfWeek.HasValue)
                yield return DbQueryParameter.Create($"DayOfWeek{queryIndex}", dayOfWeek);
            yield return DbQueryParameter.Create($"CommonId{queryIndex}", commonId);
        }

        /// <summary>
        /// Maps common group keys to stored CommonIds. Keys with no stored row are absent from the
        /// result. Being an iterator, it checks the token only once enumeration starts, not at the
        /// call.
        /// </summary>
        private IEnumerable<KeyValuePair<ActivityReportCommonKey, int>> GetCommonGroupIds(IDatabaseTransaction transaction, ActivityReportCommonKey[] keys, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Hashes are grouped by group type because each query filters on one ReportGroupType
            // parameter; Distinct stops a repeated hash from taking a parameter slot twice.
            foreach (var groupTypeKeyHashes in keys.GroupBy(k => k.ReportGroupType, k => k.KeyHash))
            {
                foreach (var keyHashesBatch in groupTypeKeyHashes.Distinct().Batch(SqlSettings.ParameterBatchSize))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Names restart at KeyHash0 in each batch, so every batch builds its own SQL
                    // from these names.
                    var keyHashParameters = keyHashesBatch.Select((kh, i) => DbQueryParameter.Create($"KeyHash{i}", kh)).ToArray();
                    var rows = transaction.EnumerateValues(_activityDatabaseProvider.GetCommonGroupIdsSql(keyHashParameters.Select(p => p.Name)), keyHashParameters.Append(DbQueryParameter.Create("ReportGroupType", groupTypeKeyHashes.Key)).ToArray());

                    foreach (var row in rows)
                        yield return new KeyValuePair<ActivityReportCommonKey, int>(new ActivityReportCommonKey(groupTypeKeyHashes.Key, row[1].AsString()), row[0].AsInt32());
                }
            }
        }

        /// <summary>
        /// Does the same lookup as GetCommonGroupIds, for group lists, using the group list SQL
        /// from the provider.
        /// </summary>
        private IEnumerable<KeyValuePair<ActivityReportCommonKey, int>> GetCommonGroupListIds(IDatabaseTransaction transaction, ActivityReportCommonKey[] keys, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var groupTypeKeyHashes in keys.GroupBy(k => k.ReportGroupType, k => k.KeyHash))
            {
                foreach (var keyHashesBatch in groupTypeKeyHashes.Distinct().Batch(SqlSettings.ParameterBatchSize))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var keyHashParameters = keyHashesBatch.Select((kh, i) => DbQueryParameter.Create($"KeyHash{i}", kh)).ToArray();
                    var rows = transaction.EnumerateValues(_activityDatabaseProvider.GetCommonGroupListIdsSql(keyHashParameters.Select(p => p.Name)), keyHashParameters.Append(DbQueryParameter.Create("ReportGroupType", groupTypeKeyHashes.Key)).ToArray());

                    foreach (var row in rows)
                        yield return new KeyValuePair<ActivityReportCommonKey, int>(new ActivityReportCommonKey(groupTypeKeyHashes.Key, row[1].AsString()), row[0].AsInt32());
                }
            }
        }

        /// <summary>
        /// Streams common groups of one group type by key hash, in batches of ParameterBatchSize.
        /// The null check runs at the first MoveNext, not at the call, because this is an iterator.
        /// </summary>
        private IEnumerable<ActivityReportCommonGroup> EnumerateCommonGroups(IDatabaseConnection connection, ReportGroupType groupType, IEnumerable<string> keyHashes)
        {
            if (keyHashes == null)
                throw new ArgumentNullException(nameof(keyHashes));

            foreach (var batch in keyHashes.Batch(SqlSettings.ParameterBatchSize))
            foreach (var group in connection.EnumerateValues(_activityDatabaseProvider.GetGroupReportCommonGroupsSql(batch, (byte)groupType)).Select(ActivityReportCommonGroup.Create))
                yield return group;
        }

        /// <summary>
        /// Streams common groups by CommonId, 50 ids per query; the null check is likewise deferred
        /// until enumeration.
        /// </summary>
        private IEnumerable<ActivityReportCommonGroup> EnumerateCommonGroups(IDatabaseConnection connection, IEnumerable<int> commonIds)
        {
            if (commonIds == null)
                throw new ArgumentNullException(nameof(commonIds));

            foreach (var batch in commonIds.Batch(50))
            foreach (var group in connection.EnumerateValues(_activityDatabaseProvider.GetGroupReportCommonGroupsSql(batch)).Select(ActivityReportCommonGroup.Create))
                yield return group;
        }

        /// <summary>
        /// Streams common group lists by CommonId, 50 ids per query, in the same way as
        /// EnumerateCommonGroups.
        /// </summary>
        private IEnumerable<ActivityReportCommonGroupList> EnumerateCommonGroupLists(IDatabaseConnection connection, IEnumerable<int> commonIds)
        {
            if (commonIds == null)
                throw new ArgumentNullException(nameof(commonIds));

            foreach (var batch in commonIds.Batch(50))
            foreach (var group in connection.EnumerateValues(_activityDatabaseProvider.GetCommonGroupListSql(batch)).Select(ActivityReportCommonGroupList.Create))
                yield return group;
        }

        private async Task<int?> GetReportIdAsync(IDatabaseConnection connection, string timelinePublishKey, CancellationToken cancellationToken)
        {
            var ids = await GetReportIdsAsync(connection, new[] { timelinePublishKey }, cancellationToken).ConfigureAwait(false);
            // Returns null when the key matches no report; Single throws if more than one report
            // id comes back.
            return ids.Any() ? ids.Single() : (int?)null;
        }

        private async Task<int[]> GetReportIdsAsync(IDatabaseConnection connection, string[] timelinePublishKeys, CancellationToken cancellationToken)
        {
            // The report ids are the keys of the id-to-publish-key dictionary; their order follows
            // that dictionary's enumeration.
            return (await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false)).Keys.ToArray();
        }

        private Task<Dictionary<int, string>> GetTimelinePublishKeysByReportIdsAsync(IDatabaseConnection connection, string[] timelinePublishKeys, CancellationToken cancellationToken)
        {
            return _reportingDatabase.GetTimelinePublishKeysByReportIdsAsync(connection, ReportName, timelinePublishKeys, null, cancellationToken);
        }
    }
}
