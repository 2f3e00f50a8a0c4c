/*
 * Holds six dictionaries keyed by int: for folders, groups and group lists, one view from before
 * an update and one from after it. The constructor stores the references it is given without
 * copying them. A caller that changes a dictionary later therefore changes what this object
 * exposes; the properties can't be reassigned, but their contents can change.
 */
using System.Collections.Generic;

namespace Shared.Storage.Reporting
{
    /// <summary>
    /// The folders, groups and group lists an update touches, as they are after it and as they
    /// were before it.
    /// </summary>
    public class EntityCache
    {
        /// <summary>
        /// The arguments come in pairs, each before-update dictionary ahead of its after-update
        /// one.
        /// </summary>
        public EntityCache(
            Dictionary<int, ReportFolder> folderCacheBeforeUpdate, Dictionary<int, ReportFolder> folderCache,
            Dictionary<int, ReportGroup> groupCacheBeforeUpdate, Dictionary<int, ReportGroup> groupCache,
            Dictionary<int, ReportGroupList> groupListCacheBeforeUpdate, Dictionary<int, ReportGroupList> groupListCache)
        {
            FolderCacheBeforeUpdate = folderCacheBeforeUpdate;
            FolderCache = folderCache;
            GroupCacheBeforeUpdate = groupCacheBeforeUpdate;
            GroupCache = groupCache;
            GroupListCacheBeforeUpdate = groupListCacheBeforeUpdate;
            GroupListCache = groupListCache;
        }

        public Dictionary<int, ReportFolder> FolderCacheBeforeUpdate { get; }
        public Dictionary<int, ReportFolder> FolderCache { get; }
        public Dictionary<int, ReportGroup> GroupCacheBeforeUpdate { get; }
        public Dictionary<int, ReportGroup> GroupCache { get; }
        public Dictionary<int, ReportGroupList> GroupListCacheBeforeUpdate { get; }
        public Dictionary<int, ReportGroupList> GroupListCache { get; }
    }
}
