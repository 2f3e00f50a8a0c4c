/*
 * Keeps in memory the common groups and group lists already read or written, so their ids and rows
 * can be found without a query. Groups are indexed by common id, by key hash and by key, and group
 * lists by common id and by key. UpdateCommonGroup and UpdateCommonGroupList fill all of a type's
 * maps together, while UpdateCommonGroupId and UpdateCommonGroupListId set only the key-to-id map.
 * Getters return null on a miss, and entries are only added or replaced, never removed.
 */
using System.Collections.Concurrent;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    /// <summary>
    /// The common groups and group lists read or written so far, by common id and by key; shared
    /// by the whole process.
    /// </summary>
    public class SqlActivityReportCache
    {
        private readonly ConcurrentDictionary<int, ActivityReportCommonGroup> _groupByCommonId = new ConcurrentDictionary<int, ActivityReportCommonGroup>();
        private readonly ConcurrentDictionary<string, ActivityReportCommonGroup> _groupByKeyHash = new ConcurrentDictionary<string, ActivityReportCommonGroup>();
        private readonly ConcurrentDictionary<int, ActivityReportCommonGroupList> _groupListByCommonId = new ConcurrentDictionary<int, ActivityReportCommonGroupList>();
        /// <summary>
        /// May hold an id for a key whose group object was never cached, when only
        /// UpdateCommonGroupId wrote it.
        /// </summary>
        private readonly ConcurrentDictionary<ActivityReportCommonKey, int> _groupIdByKey = new ConcurrentDictionary<ActivityReportCommonKey, int>();
        private readonly ConcurrentDictionary<ActivityReportCommonKey, int> _groupListIdByKey = new ConcurrentDictionary<ActivityReportCommonKey, int>();

        public ActivityReportCommonGroup GetCommonGroupByCommonId(int commonId) => _groupByCommonId.TryGetValue(commonId, out var group) ? group : null;

        public ActivityReportCommonGroup GetCommonGroupByKeyHash(string keyHash) => _groupByKeyHash.TryGetValue(keyHash, out var group) ? group : null;

        /// <summary>
        /// The three maps are written one after another, so a concurrent reader can find the group
        /// in one map before the others.
        /// </summary>
        public void UpdateCommonGroup(ActivityReportCommonGroup group)
        {
            _groupByCommonId[group.CommonId] = group;
            _groupByKeyHash[group.CommonKey.KeyHash] = group;
            _groupIdByKey[group.CommonKey] = group.CommonId;
        }

        public ActivityReportCommonGroupList GetCommonGroupListByCommonId(int commonId) => _groupListByCommonId.TryGetValue(commonId, out var groupList) ? groupList : null;

        public void UpdateCommonGroupList(ActivityReportCommonGroupList groupList)
        {
            _groupListByCommonId[groupList.CommonId] = groupList;
            _groupListIdByKey[groupList.CommonKey] = groupList.CommonId;
        }

        /// <summary>
        /// Null is a cache miss; a cached id of zero comes back as zero.
        /// </summary>
        public int? GetCommonGroupIdByKey(ActivityReportCommonKey key) => _groupIdByKey.TryGetValue(key, out var id) ? id : (int?)null;

        /// <summary>
        /// Replaces any id cached for the key without touching the group maps.
        /// </summary>
        public void UpdateCommonGroupId(ActivityReportCommonKey key, int commonId) => _groupIdByKey[key] = commonId;

        public int? GetCommonGroupListIdByKey(ActivityReportCommonKey key) => _groupListIdByKey.TryGetValue(key, out var id) ? id : (int?)null;

        public void UpdateCommonGroupListId(ActivityReportCommonKey key, int commonId) => _groupListIdByKey[key] = commonId;
    }
}
