/*
 * Turns a request to tag activities into storage changes in two steps. GetActivitiyUpdates
 * compares a timeline's existing tagged activities with the ones to save. It trims or fills their
 * intervals according to the tag mode and joins the intervals of pieces that share tags, notes and
 * offset. It then decides which existing ids carry the results, which activities are new and which
 * ids are deleted. CreateChanges turns that result into an ordered list of change records,
 * chaining change ids and allocating entity ids, and creates missing tag groups and group lists
 * along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Tags;
using ManicTime.Storage;
using Shared.Storage.Reporting;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Tagging
{
    public static class TagServiceHelper
    {
        /// <summary>
        /// Every existing activity must have an id. The returned updates hold only existing
        /// activities whose tags, notes, offset or bounds actually change, plus new activities
        /// without an id. The returned deletes are the existing ids that no longer carry any
        /// interval.
        /// </summary>
        public static TagServiceActivityUpdates GetActivitiyUpdates(TagActivityToSave[] existingActivities, TagActivityToSave[] activitiesToSave, TagMode newActivityTagMode)
        {
            var existingActivityIds = existingActivities.Select(a => a.ActivityId.Value).ToHashSet();
            // An activity to save whose id matches an existing one replaces it. An id that matches
            // no existing activity is dropped, because new activities are taken only from items
            // without an id. A repeated id makes ToDictionary throw.
            var activitiesToUpdate = activitiesToSave.Where(a => a.ActivityId.HasValue && existingActivityIds.Contains(a.ActivityId.Value)).ToDictionary(a => a.ActivityId.Value);

            var tagActivitiesToUpdateAndKeep = existingActivities.Where(a => !activitiesToUpdate.ContainsKey(a.ActivityId.Value))
                .Concat(activitiesToUpdate.Values)
                .ToArray();

            // In FillBlanks mode, new activities are cut so they only cover time not already taken
            // by kept or updated activities. In other modes they are kept whole.
            var tagActivitiesToSave =
                newActivityTagMode == TagMode.FillBlanks ?
                    activitiesToSave.Where(a => !a.ActivityId.HasValue).SubtractIntervals(
                            tagActivitiesToUpdateAndKeep.Select(a => Interval.Create(a.TimeInterval.StartLocal, a.TimeInterval.EndLocal)).JoinIntervals().ToArray(),
                            a => Interval.Create(a.TimeInterval.StartLocal, a.TimeInterval.EndLocal),
                            (a, i) => new TagActivityToSave(a.ActivityId, a.TagCombination, a.Notes, CreateActivityTimeInterval(i, a.TimeInterval.Start.Offset)))
                        .ToArray() :
                    activitiesToSave.Where(a => !a.ActivityId.HasValue).ToArray();

            // In Overwrite mode, the reverse happens: kept and updated activities lose the time
            // covered by the new ones.
            var trimmedActivitiesToUpdateAndKeep =
                newActivityTagMode == TagMode.Overwrite ?
                    tagActivitiesToUpdateAndKeep.SubtractIntervals(
                            tagActivitiesToSave.Select(a => Interval.Create(a.TimeInterval.StartLocal, a.TimeInterval.EndLocal)).JoinIntervals().ToArray(),
                            a => Interval.Create(a.TimeInterval.StartLocal, a.TimeInterval.EndLocal),
                            (a, i) => new TagActivityToSave(a.ActivityId, a.TagCombination, a.Notes, CreateActivityTimeInterval(i, a.TimeInterval.Start.Offset)))
                        .ToArray() :
                    tagActivitiesToUpdateAndKeep;

            // Pieces with the same tag combination, notes and offset are joined into one interval
            // per run. These merged activities have no id yet.
            var mergedActivitiesByKey = trimmedActivitiesToUpdateAndKeep.Concat(tagActivitiesToSave)
                    .GroupBy(a => new TagActivityToSaveKey(a.TagCombination, a.Notes, a.TimeInterval.Offset))
                    .ToDictionary(g => g.Key, g =>
                        g.Select(i => Interval.Create(i.TimeInterval.StartLocal, i.TimeInterval.EndLocal))
                        .JoinIntervals()
                        .OrderBy(i => i.Start)
                        .Select(i => new TagActivityToSave(null, g.Key.TagCombination, g.Key.Notes, CreateActivityTimeInterval(i, g.Key.Offset)))
                        .ToArray());

            // The candidates for reuse keep their untrimmed intervals, so an activity cut down in
            // Overwrite mode can still match the shorter merged piece. Example: id 1 at 9–11
            // tagged X, a new 10–12 tagged Y, Overwrite mode. Id 1 is trimmed to 9–10 and merged
            // as X 9–10, and id 1 (still 9–11) is the candidate for it.
            var keptActivitiesByKey = tagActivitiesToUpdateAndKeep.GroupBy(a => new TagActivityToSaveKey(a.TagCombination, a.Notes, a.TimeInterval.Offset))
                .ToDictionary(g => g.Key, g => g.OrderBy(a => a.TimeInterval.Start).ToArray());

            var updatedTagActivities = new Dictionary<int, TagActivityToSave>();
            var newTagActivities = new List<TagActivityToSave>();

            // Each merged interval in mergedActivities is matched against the existing activities
            // in keptActivities that overlap it, so one existing activity can be reused to carry
            // the merged interval and keep its id.
            foreach (var key in keptActivitiesByKey.Keys.Union(mergedActivitiesByKey.Keys))
            {
                var mergedActivities = mergedActivitiesByKey.GetValueOrDefault(key) ?? new TagActivityToSave[0];
                var keptActivities = keptActivitiesByKey.GetValueOrDefault(key) ?? new TagActivityToSave[0];

                foreach (var overlap in mergedActivities.GetOverlaps(keptActivities, a => a.TimeInterval.Start, a => a.TimeInterval.End, a => a.TimeInterval.Start, a => a.TimeInterval.End, null))
                {
                    // An existing id can carry only one merged interval, so ids already claimed by
                    // an earlier merged piece are skipped.
                    var updateableActivities = overlap.Item2.Where(a => !updatedTagActivities.ContainsKey(a.ActivityId.Value)).ToArray();
                        
                    // Preference: an exact match, then one lying inside the merged interval, then
                    // one ending no later than it, then any candidate. In the example, id 1 at
                    // 9–11 fails the first three tests and is taken by the fallback, so it becomes
                    // 9–10.
                    var keepActivity = updateableActivities.FirstOrDefault(a => a.TimeInterval.Start == overlap.Item1.TimeInterval.Start && a.TimeInterval.End == overlap.Item1.TimeInterval.End) ??
                                       updateableActivities.FirstOrDefault(a => a.TimeInterval.Start >= overlap.Item1.TimeInterval.Start && a.TimeInterval.End <= overlap.Item1.TimeInterval.End) ??
                                       updateableActivities.FirstOrDefault(a => a.TimeInterval.End <= overlap.Item1.TimeInterval.End) ??
                                       updateableActivities.FirstOrDefault();

                    // With no unclaimed candidate, the merged piece is saved as a new activity. In
                    // the example, Y 10–12 has no existing activity under its key and is saved as
                    // new.
                    if (keepActivity == null)
                    {
                        newTagActivities.Add(overlap.Item1);
                    }
                    else
                    {
                        updatedTagActivities.Add(keepActivity.ActivityId.Value, new TagActivityToSave(keepActivity.ActivityId, overlap.Item1.TagCombination, overlap.Item1.Notes, overlap.Item1.TimeInterval));
                    }
                }
            }
            
            // Claimed activities whose values are all unchanged are left out, so no needless
            // update change is produced.
            var allActivitiesToUpdate = existingActivities
                .Select(a => new { ExistingActivity = a, UpdatedActivity = updatedTagActivities.GetValueOrDefault(a.ActivityId.Value) })
                .Where(x => x.UpdatedActivity != null && (x.ExistingActivity.TagCombination != x.UpdatedActivity.TagCombination || x.ExistingActivity.Notes != x.UpdatedActivity.Notes || x.ExistingActivity.TimeInterval.Offset != x.UpdatedActivity.TimeInterval.Offset || x.ExistingActivity.TimeInterval.Start != x.UpdatedActivity.TimeInterval.Start || x.ExistingActivity.TimeInterval.End != x.UpdatedActivity.TimeInterval.End))
                .Select(x => x.UpdatedActivity).Concat(newTagActivities).ToArray();

            // Any existing id not claimed by a merged interval is deleted, including ones whose
            // time was fully overwritten.
            var allActivitiesToDelete = existingActivities.Where(a => !updatedTagActivities.ContainsKey(a.ActivityId.Value)).Select(a => a.ActivityId.Value).ToArray();

            return new TagServiceActivityUpdates(allActivitiesToUpdate, allActivitiesToDelete);
		}

		/// <summary>
		/// Group, group list and activity changes are appended in order, each one's id following
		/// the previous one. The groupByKey and groupListByKey dictionaries are filled with what is
		/// created, so the caller sees the new groups.
		/// </summary>
		public static Change[] CreateChanges(TagServiceActivityUpdates activityUpdates, Change[] existingActivityChanges, int timelineEntityId, RandomSequence timelineLastChangeId, 
            Dictionary<string, ReportGroup> groupByKey, Dictionary<string, ReportGroupList> groupListByKey, Dictionary<string, GroupColor> colorByGroupKey, Dictionary<string, string> colorByGroupListKey)
		{
            // Only activity changes are accepted. Any other entity type aborts before anything is
            // built.
            foreach (var ec in existingActivityChanges)
            {
                if (ec.EntityType != EntityTypes.Activity)
                {
                    throw new InvalidOperationException($"Invalid entity type for change '{ec.ChangeId}': '{ec.EntityType}'.");
                }
            }

            var changes = new List<Change>();

            // Each new change id is Next() of the last change added, or of the timeline's last
            // change id when the list is still empty.
            Func<RandomSequence> getLastChangeId = () => changes.Any() ? changes.Last().ChangeId : timelineLastChangeId;
            // New entity ids continue from the highest one seen. Example: with timelineEntityId 40
            // and no changes yet, a new group gets 41 and the next group list gets 42.
            Func<int> getLastEntityIdIfNewlyCreated = () => Math.Max(timelineEntityId, changes.Any() ? changes.Max(c => c.EntityId) : 0);

            // Deleted entities are excluded. A repeated entity id among the others makes
            // ToDictionary throw.
            var activityChangesPerId = existingActivityChanges.Where(c => c.ChangeType != ChangeType.Delete).ToDictionary(c => c.EntityId);

            // Deletes come first, in id order. An id without a live change has nothing to delete
            // and is skipped.
            foreach (var id in activityUpdates.ActivitiesToDelete.OrderBy(id => id))
            {
                var activityChange = activityChangesPerId.GetValueOrDefault(id);
                if (activityChange != null)
                {
                    changes.Add(activityChange.CreateDelete(getLastChangeId().Next()));
                }
            }
            
			if (activityUpdates.ActivitiesToSave.Any())
			{
				// Existing ids come first in ascending order. Activities without an id sort last
				// through int.MaxValue, then by start and end, which makes the order of changes
				// repeatable.
				foreach (var activity in activityUpdates.ActivitiesToSave.OrderBy(a => a.ActivityId ?? int.MaxValue).ThenBy(a => a.TimeInterval.Start).ThenBy(a => a.TimeInterval.End))
				{
				    var activityChange = activity.ActivityId == null ? null : activityChangesPerId.GetValueOrDefault(activity.ActivityId.Value);

				    var groupList = groupListByKey.GetValueOrDefault(activity.TagCombination);
				    // The first activity using a tag combination without a group list creates it.
				    // Later activities reuse it through groupListByKey.
				    if (groupList == null)
				    {
				        var singleTags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(activity.TagCombination);

				        // Only the single tags with no group yet get a group change.
				        foreach (var singleTag in singleTags.Where(k => !groupByKey.ContainsKey(k)).ToArray())
				        {
				            var tagColor = colorByGroupKey.GetValueOrDefault(singleTag);
                            // A configured color wins. Otherwise the color is generated from the
                            // lowercased tag. skipColor is set only when it is configured as true,
                            // and is passed as null otherwise.
                            var groupColor = tagColor?.Color ?? ColorHelper.ToRgbString(RandomColorGenerator.GetRandomColor(singleTag.ToLowerInvariant()));

                            var newGroupChange = Change.CreateNew(getLastChangeId().Next(), EntityTypes.Group, getLastEntityIdIfNewlyCreated() + 1, 
                                EntityValues.CreateNonNullValues(
                                    new KeyValuePair<string, object>("name", singleTag), 
                                    new KeyValuePair<string, object>("key", singleTag), 
                                    new KeyValuePair<string, object>("color", groupColor), 
                                    new KeyValuePair<string, object>("skipColor", tagColor != null && tagColor.SkipColor == true ? true : (bool?)null)));

				            changes.Add(newGroupChange);

				            // The new group is registered at once, so the lookup of groups below
				            // and later activities find it.
				            groupByKey.Add(singleTag, ReportGeneratorHelper.CreateReportGroup(newGroupChange.EntityId, newGroupChange.ChangeId, ReportGroupType.Tag, newGroupChange.NewValues));
				        }

				        var groups = singleTags.Select(k => groupByKey[k]).ToArray();

				        var newGroupListChange = Change.CreateNew(getLastChangeId().Next(), EntityTypes.GroupList, getLastEntityIdIfNewlyCreated() + 1, 
                            EntityValues.CreateNonNullValues(new KeyValuePair<string, object>("groupIds", groups.Select(g => g.GroupId).ToArray()), new KeyValuePair<string, object>("color", colorByGroupListKey.GetValueOrDefault(activity.TagCombination))));

				        changes.Add(newGroupListChange);

				        // The lambda maps each group id back to the groups resolved just above.
				        groupList = ReportGeneratorHelper.CreateReportGroupList(newGroupListChange.EntityId, newGroupListChange.ChangeId, ReportGroupType.Tag, newGroupListChange.NewValues, id => groups.First(g => g.GroupId == id));
				        groupListByKey.Add(activity.TagCombination, groupList);
				    }

					// Empty notes are stored as null, and every saved activity is marked active.
					var activityValues = EntityValues.CreateNonNullValues(
						new KeyValuePair<string, object>("groupListId", groupList.GroupListId),
						activity.TimeInterval.CreateFieldValue(),
                        new KeyValuePair<string, object>("notes", string.IsNullOrEmpty(activity.Notes) ? null : activity.Notes),
						new KeyValuePair<string, object>("isActive", true));

					// An activity with a live change gets an update. One without an id, or whose
					// id has no live change, gets a new entity id.
					var change = activityChange == null ? Change.CreateNew(getLastChangeId().Next(), EntityTypes.Activity, getLastEntityIdIfNewlyCreated() + 1, activityValues) : activityChange.CreateUpdate(getLastChangeId().Next(), activityValues);
					// A null result produces no change.
					if (change != null)
					{
						changes.Add(change);
					}
				}
			}

		    return changes.ToArray();
		}

        /// <summary>
        /// Attaches the given offset to the local start and end to build the activity's time
        /// interval.
        /// </summary>
        private static ActivityTimeInterval CreateActivityTimeInterval(Interval<DateTime> interval, TimeSpan offset)
        {
            return ActivityTimeInterval.CreateValidOrNull(new DateTimeOffset(interval.Start, offset), new DateTimeOffset(interval.End, offset));
        }
    }
}
