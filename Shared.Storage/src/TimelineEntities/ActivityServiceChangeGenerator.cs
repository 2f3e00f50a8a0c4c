/*
 * Turns requests on a timeline's activities into arrays of Change records and returns them to the
 * caller: field updates, deletes, removal of selected time ranges, group list replacement and undo
 * of a span of changes. Each path first loads the existing Change of every affected activity
 * through TimelineEntityService and then derives the new change from it. Change ids come from the
 * caller's getNextChangeId delegate, so the caller controls the sequence. The helper class
 * decides, from activities and selected intervals, which activities are shortened, split or
 * removed. The selection delete then turns those decisions into New, Update and Delete changes.
 */
using Oblatix.ManicTime.Shared;
using ManicTime.Storage;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.ActivityReader;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace Shared.Storage.TimelineEntities
{
   /// <summary>
   /// Holds no state beyond the four readonly services, so its methods do not depend on one another
   /// and can be called in any order.
   /// </summary>
   public class ActivityServiceChangeGenerator
   {
      private readonly TimelineEntityService _timelineEntityService;
      private readonly IActivityReportDatabase _activityReportDatabase;
      private readonly IActivityReader _activityReader;
      private readonly ITimelineService _timelineService;

      public ActivityServiceChangeGenerator(TimelineEntityService timelineEntityService, IActivityReportDatabase activityReportDatabase, IActivityReader activityReader, ITimelineService timelineService)
      {
         _timelineEntityService = timelineEntityService;
         _activityReportDatabase = activityReportDatabase;
         _activityReader = activityReader;
         _timelineService = timelineService;
      }

      /// <summary>
      /// Looks up the existing change of each activity id in updatedValues and merges the given
      /// values into it; an empty dictionary returns an empty array without querying.
      /// </summary>
      public async Task<Change[]> UpdateActivitiesAsync(Timeline timeline, IReadOnlyDictionary<int, EntityValues> updatedValues, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
      {
         if (!updatedValues.Any())
         {
            return new Change[] { };
         }
         var existingChanges = await _timelineEntityService.GetExistingChangesAsync(timeline, EntityTypes.Activity, updatedValues.Keys.ToArray(), cancellationToken).ConfigureAwait(false);
         return UpdateActivities(existingChanges, updatedValues, getNextChangeId);
      }

      /// <summary>
      /// Each existing change found for the entity ids becomes a Delete with a fresh change id.
      /// </summary>
      public async Task<Change[]> DeleteActivitiesAsync(Timeline timeline, int[] activityIds, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
      {
         if (!activityIds.Any())
         {
            return new Change[] { };
         }
         var existingChanges = await _timelineEntityService.GetExistingChangesAsync(timeline, EntityTypes.Activity, activityIds, cancellationToken).ConfigureAwait(false);
         return DeleteActivities(existingChanges, getNextChangeId);
      }

      /// <summary>
      /// Finds the activities by change ids instead of entity ids, then builds the deletes inline
      /// in the same way.
      /// </summary>
      public async Task<Change[]> DeleteActivitiesAsync(Timeline timeline, RandomSequence[] activityChangeIds, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
      {
         if (!activityChangeIds.Any())
         {
            return new Change[] { };
         }
         var existingChanges = await _timelineEntityService.GetExistingChangesAsync(timeline, activityChangeIds, cancellationToken).ConfigureAwait(false);
         return existingChanges.Select(c => c.CreateDelete(getNextChangeId())).ToArray();
      }

      /// <summary>
      /// Activities are read over one span, from the earliest selection start to the latest end, so
      /// selections must be non-empty because Min and Max throw on an empty sequence.
      /// </summary>
      public async Task<Change[]> DeleteActivitiesAsync(Timeline timeline, Interval<DateTime>[] selections, Func<RandomSequence> getNextChangeId, Func<int> getNextEntityId, CancellationToken cancellationToken)
      {
         var activities = (await _activityReader.GetActivitiesAsync(timeline, selections.Min(s => s.Start), selections.Max(s => s.End), false, cancellationToken).ConfigureAwait(false)).Activities.Values.ToArray();

         var changeOperations = ActivityServiceChangeGeneratorHelper.GetDeleteActivitiesInSelectionChangeOperations(activities, selections);

         var changes = new List<Change>();

         var existingChanges = await _timelineEntityService.GetExistingChangesAsync(timeline, EntityTypes.Activity, activities.Select(c => c.ActivityId).ToArray(), cancellationToken).ConfigureAwait(false);

         // ToDictionary throws if two existing changes share an entity id. The New operations
         // below index this map directly, so every activity that gets split needs an existing
         // change.
         var existingActivityChangesById = existingChanges.ToDictionary(c => c.EntityId, c => c);

         #region CHANGES::NEW

         // Each extra piece of a split activity becomes a new entity: it copies all values of the
         // original, replaces only the time interval, and takes a fresh entity id and change id.
         var newEntityChanges = changeOperations[ChangeType.New].Select(c => Change.CreateNew(getNextChangeId(), EntityTypes.Activity, getNextEntityId(), existingActivityChangesById[c.Item1].NewValues.AddOrReplaceWith(new[] { ActivityTimeInterval.CreateValidOrNull(c.Item2, c.Item3).CreateFieldValue() })));
         changes.AddRange(newEntityChanges);

         #endregion

         #region CHANGES::UPDATE

         // The first remaining piece stays on the original activity, so its update carries only
         // the new time interval field.
         var updatedValues = changeOperations[ChangeType.Update].ToDictionary(a => a.Item1, a => new EntityValues(new[]
                                                                                  {
                                                                                     ActivityTimeInterval.CreateValidOrNull(a.Item2, a.Item3).CreateFieldValue()
                                                                                  }));

         // Filtering on the updatedValues keys keeps UpdateActivities from indexing an id that has
         // no update.
         var updateEntityChanges = UpdateActivities(existingActivityChangesById.Where(c => updatedValues.ContainsKey(c.Key)).Select(c => c.Value).ToArray(), updatedValues, getNextChangeId);
         changes.AddRange(updateEntityChanges);

         #endregion

         #region CHANGES::DELETE

         // Activities with no time left are deleted outright; only the id of these entries is
         // used.
         var activityIdsToDelete = changeOperations[ChangeType.Delete].Select(c => c.Item1);
         var deleteEntityChanges = DeleteActivities(existingActivityChangesById.Where(c => activityIdsToDelete.Contains(c.Key)).Select(c => c.Value).ToArray(), getNextChangeId);

         changes.AddRange(deleteEntityChanges);

         #endregion

         // The result lists new entities first, then updates, then deletes.
         return changes.ToArray();
      }

      /// <summary>
      /// Sets the groupListId field to newGroupListId on every activity that the report database
      /// lists under any of the old group lists, then reuses the update path. ToDictionary throws
      /// if an activity id appears twice.
      /// </summary>
      public async Task<Change[]> ReplaceActivitiesGroupListAsync(Timeline timeline, int[] oldGroupListIds, int newGroupListId, Func<RandomSequence> getNextChangeId, CancellationToken cancellationToken)
      {
         var activities = (await _activityReportDatabase.GetActivitiesByGroupListIdsAsync(timeline.PublishKey, oldGroupListIds, cancellationToken).ConfigureAwait(false));

         var updatedValues = activities.ToDictionary(a => a.ActivityId, a => new EntityValues(new[] { new KeyValuePair<string, object>("groupListId", newGroupListId) }));
         return await UpdateActivitiesAsync(timeline, updatedValues, getNextChangeId, cancellationToken).ConfigureAwait(false);
      }

      /// <summary>
      /// Undoes only a range that is the tail of the timeline: the first fetched change must equal
      /// undoRange.From and the timeline's last change id must equal undoRange.To, otherwise
      /// nothing is returned. Each undo change takes the next change id after the timeline's last
      /// one.
      /// </summary>
      public async Task<Change[]> CreateUndoChangesAsync(Timeline timeline, RandomSequenceRange undoRange, CancellationToken cancellationToken)
      {
         if (undoRange == null)
         {
            return new Change[] { };
         }
         var changes = await _timelineService.GetChangesAsync(timeline.TimelineKey, undoRange.From.Sequence, undoRange.To.Sequence, int.MaxValue, cancellationToken).ConfigureAwait(false);
         if (!changes.Changes.Any() || !changes.Changes.First().ChangeId.Equals(undoRange.From) || !changes.Timeline.GetLastChangeId().Equals(undoRange.To))
         {
            return new Change[] { };
         }

         var changeId = changes.Timeline.GetLastChangeId();
         // Maps the ids of entities deleted within the range to the ids they are recreated under.
         var oldToNewEntityIds = new Dictionary<int, int>();

         var undoChanges = new List<Change>();
         var entityId = changes.Timeline.EntityId;

         // Newest first, so a delete is undone and its new id recorded before any older change
         // that refers to that entity is rebuilt.
         foreach (var change in changes.Changes.Reverse())
         {
            // Entity references inside the values are rewritten through the map, according to the
            // schema entity type of this change.
            var newValues = change.NewValues.UpdateEntityIds(timeline.Schema.EntityTypes[change.EntityType], oldToNewEntityIds);
            Change undoChange;
            if (change.ChangeType == ChangeType.Delete)
            {
               // Undoing a delete recreates the entity under a new id from the stored timeline's
               // EntityId upward. For example, with EntityId 40, two undone deletes produce ids 41 and 42.
               undoChange = new Change(changeId = changeId.Next(), ChangeType.New, change.EntityType, ++entityId, EntityValues.Empty, newValues, true, change.CreatedUtcTime);
               // Add throws if the same entity id is deleted twice within the range.
               oldToNewEntityIds.Add(change.EntityId, entityId);
            }
            else
            {
               var oldValues = change.OldValues.UpdateEntityIds(timeline.Schema.EntityTypes[change.EntityType], oldToNewEntityIds);
               // The change is rebuilt with the remapped old values, and on the new id of an entity
               // recreated above, so that CreateUndo restores values that point at the recreated
               // ids and reaches the entity as it now exists.
               var priorChange = new Change(change.ChangeId, change.ChangeType, change.EntityType, oldToNewEntityIds.TryGetValue(change.EntityId, out var recreatedId) ? recreatedId : change.EntityId, oldValues, newValues, false, change.CreatedUtcTime);
               undoChange = priorChange.CreateUndo(changeId = changeId.Next());
            }
            undoChanges.Add(undoChange);

         }

         return undoChanges.ToArray();
      }


      /// <summary>
      /// Merges each activity's update into its current new values and lets the change build the
      /// update; null results are dropped. The indexer throws if an existing change's entity id is
      /// missing from updatedValues.
      /// </summary>
      private Change[] UpdateActivities(Change[] existingActivityChangesToUpdate, IReadOnlyDictionary<int, EntityValues> updatedValues, Func<RandomSequence> getNextChangeId)
      {
         return existingActivityChangesToUpdate.Select(c => c.CreateUpdate(getNextChangeId, c.NewValues.AddOrReplaceWith(updatedValues[c.EntityId]))).Where(c => c != null).ToArray();
      }
      
      /// <summary>
      /// Draws one new change id for each Delete.
      /// </summary>
      private Change[] DeleteActivities(Change[] existingActivityChangesToDelete, Func<RandomSequence> getNextChangeId)
      {
         return existingActivityChangesToDelete.Select(c => c.CreateDelete(getNextChangeId())).ToArray();
      }
   }

   public static class ActivityServiceChangeGeneratorHelper
   {
      /// <summary>
      /// Sorts overlap results into three lists keyed by ChangeType, each entry an activity id with
      /// a start and end. Times are compared as clock times (DateTimeOffset.DateTime), and the
      /// original start and end offsets are put back on the results. For example, if subtracting
      /// the selections from a 9:00–12:00 activity leaves 9:00–10:00 and 11:00–12:00, that activity
      /// gets an Update to 9:00–10:00 and a New entry for 11:00–12:00; if nothing is left, it gets
      /// a Delete.
      /// </summary>
      public static Dictionary<ChangeType, Tuple<int, DateTimeOffset, DateTimeOffset>[]> GetDeleteActivitiesInSelectionChangeOperations(IEnumerable<ActivityReportActivity> activities, IEnumerable<Interval<DateTime>> selections)
      {
         var newEntityChangeOperations = new List<Tuple<int, DateTimeOffset, DateTimeOffset>>();
         var updateEntityChangeOperations = new List<Tuple<int, DateTimeOffset, DateTimeOffset>>();
         var deleteEntityChangeOperations = new List<Tuple<int, DateTimeOffset, DateTimeOffset>>();

         foreach (var overlap in IntervalExtensions.GetOverlaps(activities, selections.Select(s => new Interval<DateTime>(s.Start, s.End)), a => a.StartTime.DateTime, a => a.EndTime.DateTime, s => s.Start, s => s.End).ToArray())
         {
            var activity = overlap.Item1;
            var ranges = overlap.Item2;

            var activityInterval = Interval.Create(activity.StartTime.DateTime, activity.EndTime.DateTime);

            // An activity with no overlapping selection produces no operation.
            if (ranges.Any())
            {
               var resultIntervals = activityInterval.Subtract(ranges).ToArray();

               if (!resultIntervals.Any())
               {
                  deleteEntityChangeOperations.Add(new Tuple<int, DateTimeOffset, DateTimeOffset>(activity.ActivityId, DateTimeOffset.MinValue, DateTimeOffset.MinValue));
               }
               else
               {
                  var first = resultIntervals.First();
                  updateEntityChangeOperations.Add(new Tuple<int, DateTimeOffset, DateTimeOffset>(activity.ActivityId, new DateTimeOffset(first.Start, activity.StartTime.Offset),
                  new DateTimeOffset(first.End, activity.EndTime.Offset)));

                  foreach (var interval in resultIntervals.Skip(1))
                  {
                     newEntityChangeOperations.Add(new Tuple<int, DateTimeOffset, DateTimeOffset>(activity.ActivityId,
                      new DateTimeOffset(interval.Start, activity.StartTime.Offset),
                        new DateTimeOffset(interval.End, activity.EndTime.Offset)));
                  }
               }
            }
         }

         // All three keys are always present, possibly with empty arrays, so the caller can index
         // them without checks.
         return new Dictionary<ChangeType, Tuple<int, DateTimeOffset, DateTimeOffset>[]>
                {
                   {ChangeType.New, newEntityChangeOperations.ToArray()},
                   {ChangeType.Update, updateEntityChangeOperations.ToArray()},
                   {ChangeType.Delete, deleteEntityChangeOperations.ToArray()}
                };
      }
   }
}
