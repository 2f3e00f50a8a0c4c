/*
 * Builds and returns change records that delete, regroup, edit or clean up group lists on a
 * timeline, with any needed activity changes alongside. Current state comes from the report
 * database (group lists, groups, which lists activities use) and from TimelineEntityService (the
 * stored change behind each entity); activity changes are delegated to
 * ActivityServiceChangeGenerator. The group-editing entry points all end in the private
 * UpdateGroupListGroups, which first merges lists that would end up with identical group sequences
 * and only then updates the survivors. Each new change takes its identifier from the caller's
 * getNextChangeId.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Storage;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Schema = Shared.Storage.Timelines.ChangeLogs.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.TimelineEntities
{
    public class GroupListServiceChangeGenerator
    {
        private readonly TimelineEntityService _timelineEntityService;
        private readonly IActivityReportDatabase _activityReportDatabase;
        private readonly ActivityServiceChangeGenerator _activityServiceChangeGenerator;

        public GroupListServiceChangeGenerator(
            TimelineEntityService timelineEntityService, 
            IActivityReportDatabase activityReportDatabase, 
            ActivityServiceChangeGenerator activityServiceChangeGenerator)
        {
            _timelineEntityService = timelineEntityService;
            _activityReportDatabase = activityReportDatabase;
            _activityServiceChangeGenerator = activityServiceChangeGenerator;
        }

        /// <summary>
        /// Resolves group list ids to their stored changes and fails when any id is unknown. For
        /// example, ids [1,2,3] with only 1 and 3 found throws "Group lists not found: 2".
        /// Otherwise it hands off to the private delete, which also covers activities.
        /// </summary>
        public async Task<Change[]> DeleteGroupListsAsync(Timeline timeline, int[] groupListIds, bool deleteRelatedActivities,
            Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            var groupListChanges = await _timelineEntityService.GetExistingChangesAsync(timeline, 
                Schema.EntityTypes.GroupList, groupListIds, cancellationToken).ConfigureAwait(false);

            if (groupListChanges.Length != groupListIds.Length)
                throw new InvalidOperationException(
                    $"Group lists not found: {string.Join(", ", groupListIds.Except(groupListChanges.Select(c => c.EntityId)))}");

            return await DeleteGroupListsAsync(timeline, groupListChanges, deleteRelatedActivities, 
                getNextChangeId, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Overload keyed by change id. An empty input returns at once without touching storage.
        /// </summary>
        public async Task<Change[]> DeleteGroupListsAsync(Timeline timeline, RandomSequence[] groupListChangeIds, bool deleteRelatedActivities, 
            Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            if (!groupListChangeIds.Any())
                return Array.Empty<Change>();

            var groupListChanges = await _timelineEntityService.GetExistingChangesAsync(timeline, groupListChangeIds, 
                cancellationToken).ConfigureAwait(false);

            return await DeleteGroupListsAsync(timeline, groupListChanges, deleteRelatedActivities, 
                getNextChangeId, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Removes the given groups from every group list that contains any of them. Lists left
        /// with no groups are deleted, which goes through the activity check that
        /// deleteRelatedActivities controls. The rest are regrouped, and merge decides what happens
        /// when a list ends up matching another. For example, removing [2] turns {1,2} into {1} and
        /// deletes {2}.
        /// </summary>
        public async Task<Change[]> RemoveGroupsFromGroupListsAsync(Timeline timeline, int[] groupIds, bool deleteRelatedActivities, bool merge,
            Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            var affectedGroupLists = await _activityReportDatabase.EntityReportDatabase.GetGroupListsContainingGroupIdsAsync(
                timeline.PublishKey, groupIds, cancellationToken).ConfigureAwait(false);
            if (!affectedGroupLists.Any())
                return new Change[0];

            // Pairs each affected list with its remaining ids, keeping their original order,
            // because duplicate detection compares ordered sequences.
            var groupListsWithUpdatedGroupIds = affectedGroupLists.Select(gl => Tuple.Create(gl, 
                gl.GroupIds.Except(groupIds).ToArray())).ToArray();
            var changes = new List<Change>();
            var groupListsWithoutGroups = groupListsWithUpdatedGroupIds.Where(t => !t.Item2.Any()).ToArray();

            // Empty lists are deleted first and excluded from the update below, so no list is both
            // deleted and updated.
            changes.AddRange(await DeleteGroupListsAsync(timeline, groupListsWithoutGroups.Select(t => t.Item1.CurrentChangeId).ToArray(),
                deleteRelatedActivities, getNextChangeId, cancellationToken).ConfigureAwait(false));

            // A null colour leaves the colour of the remaining lists unchanged.
            changes.AddRange(await UpdateGroupListGroups(timeline, groupListsWithUpdatedGroupIds.Except(groupListsWithoutGroups).ToArray(),
                merge, null, getNextChangeId, cancellationToken).ConfigureAwait(false));

            return changes.ToArray();
        }

        /// <summary>
        /// Replaces the given groups with newGroupId in every list that contains any of them.
        /// Including newGroupId in groupIds is rejected because the mapping below would then remove
        /// it.
        /// </summary>
        public async Task<Change[]> ReplaceGroupsInGroupListsAsync(Timeline timeline, int[] groupIds, int newGroupId, bool merge, string colorIfNewGroupList,
            Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            if (groupIds.Contains(newGroupId))
                throw new ArgumentException("Cannot replace group with itself.");

            var affectedGroupLists = await _activityReportDatabase.EntityReportDatabase.GetGroupListsContainingGroupIdsAsync(
                timeline.PublishKey, groupIds, cancellationToken).ConfigureAwait(false);
            if (!affectedGroupLists.Any())
                return new Change[0];

            // If a list already holds newGroupId, the old ids are simply dropped; otherwise each
            // old id is swapped in place and Distinct collapses repeats. With groupIds [2,3] and
            // new 5: {1,2,3} becomes {1,5,5} and then {1,5}, and {1,5,2} becomes {1,5}. A result
            // is never empty, so every list reaches duplicate detection.
            Func<int[], int[]> updateGroupIds = ids => (ids.Contains(newGroupId)
                    ? ids.Except(groupIds)
                    : ids.Select(id => groupIds.Contains(id) ? newGroupId : id))
                .Distinct()
                .ToArray();

            var groupListsWithUpdatedGroupIds = affectedGroupLists
                .Select(gl => Tuple.Create(gl, updateGroupIds(gl.GroupIds))).ToArray();

            return await UpdateGroupListGroups(timeline, groupListsWithUpdatedGroupIds, merge, colorIfNewGroupList, getNextChangeId, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Lets callers set the full group sequence per group list id. Ids the database does not
        /// return are silently skipped, and lists whose groups already compare equal are dropped
        /// before any change is built.
        /// </summary>
        public async Task<Change[]> UpdateGroupListGroups(Timeline timeline, 
            Dictionary<int, int[]> groupIdsByGroupListId, bool merge, string colorIfNewGroupList, 
            Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            if (!groupIdsByGroupListId.Any())
                return new Change[0];

            var groupListsToUpdate = await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(
                    timeline.PublishKey, groupIdsByGroupListId.Keys.ToArray(), cancellationToken).ConfigureAwait(false);

            var groupListsWithUpdatedGroupIds = groupListsToUpdate
                .Where(gl => !gl.GroupIds.IsEqualTo(groupIdsByGroupListId[gl.GroupListId]))
                .Select(gl => Tuple.Create(gl, groupIdsByGroupListId[gl.GroupListId])).ToArray();

            return await UpdateGroupListGroups(timeline, groupListsWithUpdatedGroupIds, merge, colorIfNewGroupList,
                getNextChangeId, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Overlays the supplied values on each list's current values and strips null values. A
        /// null result from CreateUpdate is dropped, so an input can yield no change. Unlike the
        /// delete-by-id overload, unknown ids are not reported.
        /// </summary>
        public async Task<Change[]> UpdateGroupListsAsync(Timeline timeline, IReadOnlyDictionary<int, EntityValues> updatedValues,
            Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            return (await _timelineEntityService.GetExistingChangesAsync(timeline, Schema.EntityTypes.GroupList,
                    updatedValues.Keys.ToArray(), cancellationToken).ConfigureAwait(false))
                .Select(c => c.CreateUpdate(getNextChangeId, c.NewValues.AddOrReplaceWith(updatedValues[c.EntityId]).RemoveNullValues()))
                .Where(c => c != null).ToArray();
        }

        /// <summary>
        /// Deletes group lists that no activity uses, plus groups that appear in no used list. For
        /// example, with used list A{1,2}, unused list B{3} and groups 1–4, B and groups 3 and 4
        /// are deleted. A group that appears only in unused lists therefore goes as well.
        /// </summary>
        public async Task<Change[]> CleanGroupListsAsync(Timeline timeline, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            var allGroupLists = (await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(
                    timeline.PublishKey, cancellationToken).ConfigureAwait(false))
                .ToDictionary(gl => gl.GroupListId, gl => gl);

            var usedGroupListIds = await _activityReportDatabase.GetUsedGroupListIdsAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
            var usedGroups = usedGroupListIds
                .SelectMany(gl => allGroupLists[gl].GroupIds).Distinct();

            var unusedGroupListIds = allGroupLists.Values.Select(gl => gl.GroupListId).Except(usedGroupListIds).ToArray();

            var allGroups = (await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(
                    timeline.PublishKey, cancellationToken).ConfigureAwait(false))
                .ToDictionary(g => g.GroupId, g => g);

            var unusedGroups = allGroups.Values.Select(g => g.GroupId).Distinct().Except(usedGroups).ToArray();

            var changes = new List<Change>();
            if (unusedGroupListIds.Any())
            {
                var unusedGroupListChanges = await _timelineEntityService.GetExistingChangesAsync(timeline,
                    unusedGroupListIds.Select(gl => allGroupLists[gl].CurrentChangeId).ToArray(), cancellationToken).ConfigureAwait(false);

                // Each delete draws its own fresh identifier, in list order.
                changes.AddRange(unusedGroupListChanges.Select(c => c.CreateDelete(getNextChangeId())).ToArray());
            }
            if (unusedGroups.Any())
            {
                var unusedGroupChanges = await _timelineEntityService.GetExistingChangesAsync(timeline,
                    unusedGroups.Select(g => allGroups[g].CurrentChangeId).ToArray(), cancellationToken).ConfigureAwait(false);

                changes.AddRange(unusedGroupChanges.Select(c => c.CreateDelete(getNextChangeId())).ToArray());
            }
            return changes.ToArray();
        }

        /// <summary>
        /// Order matters here: duplicates are merged first, and every list that merging deleted is
        /// left out of the update, so no change is built for a deleted entity. The list that
        /// survives a merge is still updated to its new group sequence.
        /// </summary>
        private async Task<Change[]> UpdateGroupListGroups(Timeline timeline, Tuple<ReportGroupList, int[]>[] groupListsWithUpdatedGroupIds,
            bool merge, string colorIfNewGroupList, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            var changes = new List<Change>();

            // Lists with no groups are kept out of duplicate detection.
            changes.AddRange(await DeleteDuplicateGroupListsAsync(timeline, groupListsWithUpdatedGroupIds.Where(t => t.Item2.Any()).ToArray(),
                merge, getNextChangeId, cancellationToken).ConfigureAwait(false));

            var deletedGroupListIds = changes.Where(c => c.EntityType == Schema.EntityTypes.GroupList && c.ChangeType == ChangeType.Delete).Select(c => c.EntityId).ToHashSet();

            var groupListToUpdateByGroupListId = groupListsWithUpdatedGroupIds.Where(t => !deletedGroupListIds.Contains(t.Item1.GroupListId))
                .ToDictionary(t => t.Item1.GroupListId, t => t);

            var groupListChanges = await _timelineEntityService.GetExistingChangesAsync(timeline, groupListToUpdateByGroupListId.Values.Select(t => t.Item1.CurrentChangeId).ToArray(),
                cancellationToken).ConfigureAwait(false);

            foreach (var change in groupListChanges)
            {
                // The comparison uses the stored change's values rather than the report row, so a
                // list whose stored groups already match gets no update.
                var oldGroupIds = change.NewValues.GetArray<int>("groupIds");
                var newGroupIds = groupListToUpdateByGroupListId[change.EntityId].Item2;
                if (!oldGroupIds.IsEqualTo(newGroupIds))
                {
                    var newValues = change.NewValues.AddOrReplaceWith("groupIds", newGroupIds);
                    // The colour is set only on lists that actually change. Because every group
                    // list reaching this point already exists, "new" in the parameter name does
                    // not mean a newly created list here.
                    if (colorIfNewGroupList != null) 
                        newValues = newValues.AddOrReplaceWith("color", colorIfNewGroupList);
                    changes.Add(change.CreateUpdate(getNextChangeId, newValues));
                }
            }

            return changes.ToArray();
        }

        /// <summary>
        /// Finds group lists that would share the same group sequence after the update. Without
        /// merge this throws TimelineEntityMergeRequiredException. With merge, one list in each
        /// duplicate set survives, activities on the others are pointed at it, and the others are
        /// deleted.
        /// </summary>
        private async Task<Change[]> DeleteDuplicateGroupListsAsync(Timeline timeline, 
            Tuple<ReportGroupList, int[]>[] groupListsWithUpdatedGroupIds, bool merge, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            if (!groupListsWithUpdatedGroupIds.Any())
                return new Change[0];

            var groupListToUpdateByGroupListId = groupListsWithUpdatedGroupIds.ToDictionary(t => t.Item1.GroupListId, 
                t => Tuple.Create(t.Item1, t.Item2));

            var allPotentiallyAffectedGroupIds = groupListToUpdateByGroupListId
                .SelectMany(kv => kv.Value.Item2).Distinct().ToArray();

            // Candidates are the stored lists the query returns for any of the new ids, plus the
            // lists being updated with their new ids. Lists being updated are removed from the
            // stored set so that each list appears only once. The grouping key is the comma-joined
            // sequence, so {1,2} and {2,1} are not treated as duplicates.
            var duplicateGroupGroups = (await _activityReportDatabase.EntityReportDatabase.GetGroupListsContainingGroupIdsAsync(timeline.PublishKey, 
                           allPotentiallyAffectedGroupIds, cancellationToken).ConfigureAwait(false))
                .Where(gl => !groupListToUpdateByGroupListId.ContainsKey(gl.GroupListId))
                .ToArray()
                .Select(gl => new
                {
                    gl.GroupListId,
                    gl.GroupIds,
                    gl.CurrentChangeId
                }).Concat(groupListToUpdateByGroupListId.Values.Select(t => new
                {
                    t.Item1.GroupListId,
                    GroupIds = t.Item2,
                    t.Item1.CurrentChangeId
                }))
                .GroupBy(x => string.Join(",", x.GroupIds))
                .Select(g => new
                {
                    GroupIds = g.First().GroupIds,
                    GroupLists = g.ToArray()
                })
                .Where(x => x.GroupLists.Length > 1)
                .ToArray();

            if (!merge && duplicateGroupGroups.Any()) 
                throw new TimelineEntityMergeRequiredException("Operation would create duplicate group lists");

            var changes = new List<Change>();
            var deletedGroupListIds = new HashSet<int>();
            // Stored lists are concatenated first, and GroupBy keeps source order, so a stored,
            // unchanged list survives wherever one exists. For example, stored list 7 {1,5} and
            // updated list 3 becoming {1,5} leaves 7 and deletes 3.
            foreach (var duplicate in duplicateGroupGroups.Select(x => x.GroupLists))
            {
                var oldGroupListIds = duplicate.Skip(1).Select(gl => gl.GroupListId).ToArray();
                var newGroupListId = duplicate.First().GroupListId;

                changes.AddRange(await _activityServiceChangeGenerator.ReplaceActivitiesGroupListAsync(timeline, 
                    oldGroupListIds, newGroupListId, getNextChangeId, cancellationToken).ConfigureAwait(false));

                var existingGroupListsToDelete = await _timelineEntityService.GetExistingChangesAsync(timeline, 
                    duplicate.Skip(1).Select(gl => gl.CurrentChangeId).ToArray(), cancellationToken).ConfigureAwait(false);

                changes.AddRange(existingGroupListsToDelete.Select(c => c.CreateDelete(getNextChangeId())));

                deletedGroupListIds.AddRange(oldGroupListIds);
            }
            return changes.ToArray();
        }

        /// <summary>
        /// Deleting a list that activities reference is refused unless deleteRelatedActivities is
        /// set. When it is set, those activities are deleted too.
        /// </summary>
        private async Task<Change[]> DeleteGroupListsAsync(Timeline timeline, Change[] groupListChanges, bool deleteRelatedActivities, 
            Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
        {
            var relatedActivities = await _activityReportDatabase.GetActivitiesByGroupListIdsAsync(timeline.PublishKey, 
                groupListChanges.Select(c => c.EntityId).ToArray(), cancellationToken).ConfigureAwait(false);
            if (relatedActivities.Any() && !deleteRelatedActivities)
                throw new InvalidOperationException("Cannot delete group lists. Activities exist that reference deleted group lists.");

            var activityChanges = await _activityServiceChangeGenerator.DeleteActivitiesAsync(timeline,
                relatedActivities.Select(a => a.CurrentChangeId).ToArray(), getNextChangeId, cancellationToken).ConfigureAwait(false);

            var groupListsChanges = groupListChanges.Select(c => c.CreateDelete(getNextChangeId())).ToArray();

            // Activity deletions come before the group list deletions in the result.
            return activityChanges.Concat(groupListsChanges).ToArray();
        }
    }
}
