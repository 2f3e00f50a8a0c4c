/*
 * Builds and maintains activity reports from timeline change logs. The constructor wires four side
 * updaters (user, team, environment, category) onto sub-databases of one activity report database;
 * these refresh or delete their data before reports are processed. For each batch,
 * UpdateReportAsync groups raw changes by entity type and id, loads the entities they touch into a
 * cache, and builds activity rows. It then derives hourly time deltas per group and per group list
 * plus hour-by-activity time-table deltas. All of this is packed into one ActivityReportUpdate
 * that the database applies, which returns the stored report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Tags.Labels;
using ManicTime.Storage;
using Shared.Storage.Categories;
using Shared.Storage.Reporting.CategoryReporting;
using Shared.Storage.Reporting.EnvironmentReporting;
using Shared.Storage.Reporting.TeamReporting;
using Shared.Storage.Reporting.UserReporting;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Reporting.ActivityReport
{
    public class ActivityReportGenerator : IReportGenerator
    {
        /// <summary>
        /// The four updaters are created once here and live as long as the generator, so any cache
        /// they hold persists across batches until ClearCache.
        /// </summary>
        public ActivityReportGenerator(
            IActivityReportDatabase database,
            ITimelineService timelineService,
            Shared.Storage.Users.Caching.UserCache userCache,
            TimelineEnvironmentCache timelineEnvironmentCache,
            Shared.Storage.Teams.TeamCache teamCache,
            CategoryCache categoryCache,
            CategoryGroupCache categoryGroupCache)
        {
            _database = database;
            _timelineService = timelineService;

            _environmentReportUpdater = new EnvironmentReportUpdater(database.EnvironmentReportDatabase, timelineEnvironmentCache);
            _userReportUpdater = new UserReportUpdater(database.UserReportDatabase, userCache);
            _teamReportUpdater = new TeamReportUpdater(database.TeamReportDatabase, teamCache);
            _categoryReportUpdater = new CategoryReportUpdater(database.CategoryReportDatabase, categoryCache, categoryGroupCache);
        }

        /// <summary>
        /// Accepts only timelines whose schema type derives from the Group or GroupList change-log
        /// schema; a null timeline is rejected instead of throwing.
        /// </summary>
        public bool IsTimelineValid(Timeline timeline) => timeline != null && timeline.Schema.Type.BaseType.Name.IsAnyOf(ChangeLogSchemas.Group.Type.Name, ChangeLogSchemas.GroupList.Type.Name);

        /// <summary>
        /// Returns true when no report exists yet or when no timeline is stored for the report.
        /// Otherwise the shared helper compares the stored report timeline with the live one.
        /// </summary>
        public async Task<bool> DoesTimelineRequireUpdateAsync(Report report, Timeline timeline, CancellationToken cancellationToken)
        {
            using (Profiler.Task("ActivityReport.DoesTimelineRequireUpdate"))
            {
                if (report == null)
                    return true;

                var reportTimeline = await _database.EntityReportDatabase.GetTimelineAsync(report, cancellationToken).ConfigureAwait(false);
                return reportTimeline == null || ReportGeneratorHelper.DoesReportTimelineRequireUpdate(reportTimeline, timeline);
            }
        }

        /// <summary>
        /// Pass-through to the entity report database; the activity-specific tables play no part in
        /// listing or fetching reports.
        /// </summary>
        public Task<Report[]> GetReportsAsync(CancellationToken cancellationToken) => _database.EntityReportDatabase.GetReportsAsync(cancellationToken);

        public Task<Report> GetReportAsync(string timelinePublishKey, CancellationToken cancellationToken) => _database.EntityReportDatabase.GetReportAsync(timelinePublishKey, cancellationToken);

        /// <summary>
        /// The updaters are awaited one after another in the order user, team, environment,
        /// category, so each finishes before the next starts and a failure stops the rest.
        /// </summary>
        public async Task BeforeUpdateReportsAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("ActivityReport.BeforeUpdateReports"))
            {
                await _userReportUpdater.UpdateAsync(cancellationToken).ConfigureAwait(false);
                await _teamReportUpdater.UpdateAsync(cancellationToken).ConfigureAwait(false);
                await _environmentReportUpdater.UpdateAsync(cancellationToken).ConfigureAwait(false);
                await _categoryReportUpdater.UpdateAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Same order as BeforeUpdateReportsAsync, but calling DeleteAsync on each updater.
        /// </summary>
        public async Task BeforeDeleteAllReportsAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("ActivityReport.BeforeDeleteAllReportsAsync"))
            {
                await _userReportUpdater.DeleteAsync(cancellationToken).ConfigureAwait(false);
                await _teamReportUpdater.DeleteAsync(cancellationToken).ConfigureAwait(false);
                await _environmentReportUpdater.DeleteAsync(cancellationToken).ConfigureAwait(false);
                await _categoryReportUpdater.DeleteAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Runs the whole pipeline for one batch of changes and returns the report the database
        /// produces. The steps depend on each other in order: the entity cache must exist before
        /// the activity cache, which reads it and adds group lists to it. Both caches must be
        /// filled before the delta calculations and CreateUpdate index into them.
        /// </summary>
        public async Task<Report> UpdateReportAsync(Report report, Timeline timeline, Change[] changes, CancellationToken cancellationToken)
        {
            using (Profiler.Task("ActivityReport.UpdateReport"))
            {
                // Groups the raw changes into create, update and delete sets keyed by entity type
                // and then by entity id; every later step reads these sets.
                var reportChanges = ReportGeneratorHelper.CreateReportChanges(changes);

                // validReportGroupTypes is passed as null, so this call applies no group-type
                // filter to the entity cache.
                var entityCache = await ReportGeneratorHelper.CreateEntityCacheAsync(_timelineService, _database.EntityReportDatabase, timeline, reportChanges, validReportGroupTypes: null, cancellationToken: cancellationToken).ConfigureAwait(false);
                var activities = await CreateActivityCacheAsync(timeline, reportChanges, entityCache, cancellationToken).ConfigureAwait(false);

                // Only timelines on the Activities update protocol have their activities' SourceId
                // filled in. The setter writes into the same ActivityReportActivity objects held
                // in the dictionary, so CreateUpdate sees the filled ids.
                if (timeline.UpdateProtocol == TimelineUpdateProtocol.Activities)
                    await ReportGeneratorHelper.FillEntitySourceIdsAsync(_timelineService, timeline.TimelineKey, EntityTypes.Activity, activities, a => a.SourceId, (a, sid) => a.SourceId = sid, cancellationToken).ConfigureAwait(false);

                // Each of the three sets may be null when the batch has no activity changes of
                // that kind; the calculators treat null as empty.
                var timeDeltas = CalculateGroupTimeDeltas(
                    entityCache,
                    reportChanges.CreateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values,
                    reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values,
                    reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values);

                var activityTimeTableDeltas = CalculateActivityTimeTableDeltas(
                    reportChanges.CreateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values,
                    reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values,
                    reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values);

                var groupListCalculatedFieldsUpdates = await ReportGeneratorHelper.CreateGroupListCalculatedFieldsUpdatesAsync(_database.EntityReportDatabase, timeline, reportChanges, entityCache, cancellationToken).ConfigureAwait(false);

                // The stored report timeline is read here, after all derived data is ready, and
                // passed to CreateUpdate together with it.
                var reportTimeline = await _database.EntityReportDatabase.GetTimelineAsync(report, cancellationToken).ConfigureAwait(false);

                // The id of the last change in the batch is recorded; for an empty changes array
                // it is null.
                var update = CreateUpdate(report, reportTimeline, timeline, reportChanges, entityCache, activities, timeDeltas, activityTimeTableDeltas, groupListCalculatedFieldsUpdates, changes.LastOrDefault()?.ChangeId);
                return await _database.UpdateAsync(update, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Builds one ActivityReportActivity per activity change of any kind, keyed by activity id.
        /// ToDictionary throws if the same activity id appears in more than one of the create,
        /// update and delete sets.
        /// </summary>
        private async Task<Dictionary<int, ActivityReportActivity>> CreateActivityCacheAsync(
            Timeline timeline,
            ReportChanges reportChanges,
            EntityCache entityCache,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("CreateActivityCache"))
            {
                // Checked once up front, before any objects are built or the database is queried.
                cancellationToken.ThrowIfCancellationRequested();

                var activityChanges = (reportChanges.CreateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values ?? Enumerable.Empty<ReportChange>())
                    .Concat(reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values ?? Enumerable.Empty<ReportChange>())
                    .Concat(reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values ?? Enumerable.Empty<ReportChange>());

                // Every activity is built from NewState, including those taken from the delete
                // set.
                var activities = activityChanges.Select(c => CreateActivity(c.LastChangeId, c.EntityId, c.NewState)).ToArray();

                // On Tag timelines an activity's name and billable flag come from its group list,
                // so every referenced group list must be in the cache.
                if (timeline.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name)
                {
                    // An activity without a group list is looked up under id 0, so id 0 must be in
                    // the cache or be returned by the database below. Otherwise it ends up in the
                    // not-found list and the method throws.
                    var unknownGroupListIds = activities.Select(a => a.GroupListId ?? 0).Where(id => !entityCache.GroupListCache.ContainsKey(id)).ToArray();
                    if (unknownGroupListIds.Any())
                    {
                        // Only the ids missing from the cache are fetched, by the timeline's
                        // publish key.
                        var groupLists = await _database.EntityReportDatabase.GetGroupListsAsync(timeline.PublishKey, unknownGroupListIds, cancellationToken).ConfigureAwait(false);
                        // Any requested id the database did not return is collected here. For
                        // example, asking for 4 and 9 and receiving only 4 leaves 9, and the
                        // exception message lists "9".
                        var unknownGroupListIdsNotFound = unknownGroupListIds.Except(groupLists.Select(gl => gl.GroupListId)).ToArray();

                        if (unknownGroupListIdsNotFound.Any())
                            throw new InvalidOperationException($"Unknown group lists: {string.Join(", ", unknownGroupListIdsNotFound)}");

                        // The loaded group lists are added to the shared entity cache, so the
                        // later steps of this batch can index them as well.
                        groupLists.Each(gl => entityCache.GroupListCache.Add(gl.GroupListId, gl));
                    }

                    // Overwrites the name and billable flag that CreateActivity derived from the
                    // activity's own fields.
                    activities.Each(a =>
                    {
                        var groupList = entityCache.GroupListCache[a.GroupListId ?? 0];
                        a.Name = groupList.Name;
                        a.IsBillable = groupList.IsBillable;
                    });
                }

                // Every activity in the create and update sets gets an entry here; CreateUpdate
                // relies on that when it indexes this dictionary.
                return activities.ToDictionary(a => a.ActivityId);
            }
        }

        public Task DeleteReportAsync(string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken) => _database.EntityReportDatabase.DeleteReportAsync(timelinePublishKey, timestamp, cancellationToken);

        /// <summary>
        /// Garbage collection receives the same four group types that limit the hourly group times.
        /// </summary>
        public Task CollectGarbageAsync(CancellationToken cancellationToken) => _database.CollectGarbageAsync(ValidGroupTimeReportGroupTypes, cancellationToken);

        /// <summary>
        /// Clears the environment and user updaters only; the team and category updaters are not
        /// called here.
        /// </summary>
        public void ClearCache()
        {
            _environmentReportUpdater.ClearCache();
            _userReportUpdater.ClearCache();
        }

        /// <summary>
        /// Gathers everything computed for the batch into one ActivityReportUpdate. Besides the
        /// activity rows it records the keys groups and group lists had before this batch, and
        /// flags that tell the database which per-hour tables apply to this schema.
        /// </summary>
        private ActivityReportUpdate CreateUpdate(
           Report report,
           ReportTimeline reportTimeline,
           Timeline timeline,
           ReportChanges reportChanges,
           EntityCache entityCache,
           Dictionary<int, ActivityReportActivity> activities,
           TimeDeltas timeDeltas,
           ActivityTimeTableDeltas activityTimeTableDeltas,
           ReportGroupListCalculatedFieldsUpdate[] groupListCalculatedFieldsUpdates,
           RandomSequence lastChangeId)
        {
            using (Profiler.Task("CreateUpdate"))
            {
                var update = new ActivityReportUpdate();
                update.ReportUpdate = ReportGeneratorHelper.CreateUpdate(report, reportTimeline, timeline, reportChanges, entityCache, groupListCalculatedFieldsUpdates, lastChangeId, null);

                // Created and updated activities are taken from the activity dictionary by entity
                // id, which includes any SourceId and Tag name overrides applied earlier. Deleted
                // activities contribute only their ids.
                update.CreateActivities = reportChanges.CreateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values.Select(v => activities[v.EntityId]).ToArray() ?? new ActivityReportActivity[0];
                update.UpdateActivities = reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values.Select(v => activities[v.EntityId]).ToArray() ?? new ActivityReportActivity[0];
                update.DeleteActivityIds = reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(EntityTypes.Activity)?.Values.Select(v => v.EntityId).ToArray() ?? new int[0];

                update.UpdateActivityNamesWithGroupListNames = timeline.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name;
                // For each updated group, records a report group type and key hash computed from
                // its old state. Folders are resolved from FolderCacheBeforeUpdate first and fall
                // back to FolderCache, so the old state is classified against folders as they were
                // before the batch where that is known. With no updated groups the map is empty.
                update.OldGroupKeys = reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Group)?.Values.ToDictionary(
                    v => v.EntityId,
                    v => new ActivityReportCommonKey(
                        (byte)ReportGeneratorHelper.GetReportGroupType(timeline, v.OldState, (int id) => entityCache.FolderCacheBeforeUpdate.GetValueOrDefault(id) ?? entityCache.FolderCache[id], null),
                        ReportHelper.CreateKeyHash(v.OldState.GetValueOrDefault<string>("key"))))
                    ?? new Dictionary<int, ActivityReportCommonKey>();

                // For updated group lists, the old key is rebuilt from the old groupIds, resolving
                // each group as it was before the batch when known. Group lists whose calculated
                // fields changed are added with their current report group type and the helper's
                // OldKey. ToDictionary throws if one group list id comes from both sources.
                update.OldGroupListKeys = (reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.GroupList)?.Values.Select(
                    v => Tuple.Create(v.EntityId,
                    (byte)ReportGeneratorHelper.GetReportGroupType(timeline, v.OldState, (int id) => entityCache.FolderCacheBeforeUpdate.GetValueOrDefault(id) ?? entityCache.FolderCache[id], null),
                    ReportHelper.CreateKeyHash(ReportGeneratorHelper.CreateKey(
                        (int id) => entityCache.GroupCacheBeforeUpdate.GetValueOrDefault(id) ?? entityCache.GroupCache[id],
                        v.OldState.GetArrayOrDefault<int>("groupIds")))))
                    ?? new Tuple<int, byte, string>[0])
                    .Concat(groupListCalculatedFieldsUpdates.Select(u => Tuple.Create(u.GroupListId, entityCache.GroupListCache[u.GroupListId].ReportGroupType, ReportHelper.CreateKeyHash(u.OldKey))))
                    .ToDictionary(kv => kv.Item1, kv => new ActivityReportCommonKey(kv.Item2, kv.Item3));

                // Sends the four valid group types to the database as bytes.
                update.CommonReportGroupTypes = ValidGroupTimeReportGroupTypes.Cast<byte>().ToArray();
                // Hourly group times are applied only for Application and Document timelines, and
                // group-list times only for Tag timelines. The deltas are still computed and
                // passed for any timeline.
                update.UpdateGroupTimes = timeline.Schema.Type.Name.IsAnyOf(ChangeLogSchemas.Application.Type.Name, ChangeLogSchemas.Document.Type.Name);
                update.UpdateGroupListTimes = timeline.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name;
                update.GroupTimeDeltas = timeDeltas.GroupTimeDeltas;
                update.GroupListTimeDeltas = timeDeltas.GroupListTimeDeltas;
                update.ActivityTimeTableDeltas = activityTimeTableDeltas;

                return update;
            }
        }

        /// <summary>
        /// Maps one activity's field values to a report row. IsBillable is derived from the name
        /// through TagLabels only when a groupListId is present, and stays null otherwise. On Tag
        /// timelines CreateActivityCacheAsync later replaces both the name and IsBillable.
        /// </summary>
        public static ActivityReportActivity CreateActivity(RandomSequence changeId, int activityId, EntityValues values)
        {
            // Start and end come from the activity time interval field; the same field name is
            // passed to GetData below with the other mapped fields.
            var time = values.GetActivityTimeInterval();

            return new ActivityReportActivity
            {
                ActivityId = activityId,
                Name = values.GetValueOrDefault<string>("name"),
                GroupId = values.GetValueOrDefault<int?>("groupId"),
                GroupListId = values.GetValueOrDefault<int?>("groupListId"),
                IsActive = values.GetValueOrDefault<bool?>("isActive"),
                IsBillable = values.GetValueOrDefault<int?>("groupListId").HasValue ? TagLabels.IsBillable(values.GetValueOrDefault<string>("name")) : default(bool?),
                StartTime = time.Start,
                EndTime = time.End,
                Notes = values.GetValueOrDefault<string>("notes"),
                RelatedActivityId = values.GetValueOrDefault<int?>("relatedActivityId"),
                CurrentChangeId = changeId,
                Other = values.GetData("name", "groupId", "groupListId", "isActive", ActivityTimeInterval.FieldName, "notes", "relatedActivityId"),
            };
        }

        /// <summary>
        /// Only groups and group lists whose report group type is one of these four collect hourly
        /// time. The same list goes to garbage collection and into CommonReportGroupTypes.
        /// </summary>
        private static readonly ReportGroupType[] ValidGroupTimeReportGroupTypes = new ReportGroupType[]
         {
            ReportGroupType.Application,
            ReportGroupType.Document,
            ReportGroupType.WebSite,
            ReportGroupType.Tag,
         };

        /// <summary>
        /// Computes net seconds per entity and local hour. Created activities add their seconds,
        /// deleted ones subtract them, and updated ones subtract the old interval and then add the
        /// new one. Groups and group lists use separate maps, so an equal id in both never merges.
        /// Every group or group list id an activity refers to must be present in the entity cache,
        /// because it is indexed directly.
        /// </summary>
        private TimeDeltas CalculateGroupTimeDeltas(EntityCache entityCache, IEnumerable<ReportChange> createdActivities, IEnumerable<ReportChange> updatedActivities, IEnumerable<ReportChange> deletedActivities)
        {
            using (Profiler.Task("CalculateGroupTimeDeltas"))
            {
                var groupDeltaSeconds = new Dictionary<GroupTimeChangeKey, int>();
                var groupListDeltaSeconds = new Dictionary<GroupTimeChangeKey, int>();

                // A null set is treated as empty, since the caller passes null when there are no
                // such changes.
                foreach (var createdActivity in createdActivities ?? Enumerable.Empty<ReportChange>())
                {
                    var time = createdActivity.NewState.GetActivityTimeInterval();

                    // Walks every hour from the hour of the local start through the hour of the
                    // local end. Each hour gets the seconds GetDuration returns for that interval
                    // within it. Convert.ToInt32 rounds a fractional result to the nearest
                    // integer.
                    foreach (var hour in time.StartLocal.StartHour().Through(time.EndLocal.EndHour()))
                    {
                        var deltaSeconds = Convert.ToInt32(hour.GetDuration(time.StartLocal, time.EndLocal).TotalSeconds);

                        var groupId = createdActivity.NewState.GetValueOrDefault<int?>("groupId");
                        // Activities without a group, or whose group type is not one of the four
                        // valid types, add nothing to the group map.
                        if (groupId.HasValue && IsGroupTypeValidForGroupTime(entityCache.GroupCache[groupId.Value].ReportGroupType))
                        {
                            var key = new GroupTimeChangeKey(groupId.Value, hour);
                            groupDeltaSeconds[key] = groupDeltaSeconds.GetValueOrDefault(key) + deltaSeconds;
                        }

                        var groupListId = createdActivity.NewState.GetValueOrDefault<int?>("groupListId");
                        if (groupListId.HasValue && IsGroupTypeValidForGroupTime(entityCache.GroupListCache[groupListId.Value].ReportGroupType))
                        {
                            var key = new GroupTimeChangeKey(groupListId.Value, hour);
                            groupListDeltaSeconds[key] = groupListDeltaSeconds.GetValueOrDefault(key) + deltaSeconds;
                        }
                    }
                }

                // Mirrors the create loop with the old state and negative seconds, so deleting an
                // activity cancels what its creation added.
                foreach (var deletedActivity in deletedActivities ?? Enumerable.Empty<ReportChange>())
                {
                    var time = deletedActivity.OldState.GetActivityTimeInterval();

                    foreach (var hour in time.StartLocal.StartHour().Through(time.EndLocal.EndHour()))
                    {
                        var deltaSeconds = Convert.ToInt32(hour.GetDuration(time.StartLocal, time.EndLocal).TotalSeconds);

                        var groupId = deletedActivity.OldState.GetValueOrDefault<int?>("groupId");
                        if (groupId.HasValue && IsGroupTypeValidForGroupTime(entityCache.GroupCache[groupId.Value].ReportGroupType))
                        {
                            var key = new GroupTimeChangeKey(groupId.Value, hour);
                            groupDeltaSeconds[key] = groupDeltaSeconds.GetValueOrDefault(key) - deltaSeconds;
                        }

                        var groupListId = deletedActivity.OldState.GetValueOrDefault<int?>("groupListId");
                        if (groupListId.HasValue && IsGroupTypeValidForGroupTime(entityCache.GroupListCache[groupListId.Value].ReportGroupType))
                        {
                            var key = new GroupTimeChangeKey(groupListId.Value, hour);
                            groupListDeltaSeconds[key] = groupListDeltaSeconds.GetValueOrDefault(key) - deltaSeconds;
                        }
                    }
                }

                // An update is handled as a removal of the old state followed by an addition of
                // the new one. For example, editing only an activity's notes gives -600 and then
                // +600 for the same group and hour. The sum is 0, which the final filter drops.
                // Moving 600 seconds from group 5 to group 7 leaves -600 on group 5 and +600 on
                // group 7.
                foreach (var updatedActivity in updatedActivities ?? Enumerable.Empty<ReportChange>())
                {
                    var oldGroupId = updatedActivity.OldState.GetValueOrDefault<int?>("groupId");
                    var oldGroupListId = updatedActivity.OldState.GetValueOrDefault<int?>("groupListId");
                    var oldTime = updatedActivity.OldState.GetActivityTimeInterval();
                    var newGroupId = updatedActivity.NewState.GetValueOrDefault<int?>("groupId");
                    var newGroupListId = updatedActivity.NewState.GetValueOrDefault<int?>("groupListId");
                    var newTime = updatedActivity.NewState.GetActivityTimeInterval();

                    // The hour loop is skipped entirely when the old state has neither a group nor
                    // a group list.
                    if (oldGroupId.HasValue || oldGroupListId.HasValue)
                    {
                        foreach (var hour in oldTime.StartLocal.StartHour().Through(oldTime.EndLocal.EndHour()))
                        {
                            var deltaSeconds = Convert.ToInt32(hour.GetDuration(oldTime.StartLocal, oldTime.EndLocal).TotalSeconds);
                            if (oldGroupId.HasValue && IsGroupTypeValidForGroupTime(entityCache.GroupCache[oldGroupId.Value].ReportGroupType))
                            {
                                var key = new GroupTimeChangeKey(oldGroupId.Value, hour);
                                groupDeltaSeconds[key] = groupDeltaSeconds.GetValueOrDefault(key) - deltaSeconds;
                            }

                            if (oldGroupListId.HasValue && IsGroupTypeValidForGroupTime(entityCache.GroupListCache[oldGroupListId.Value].ReportGroupType))
                            {
                                var key = new GroupTimeChangeKey(oldGroupListId.Value, hour);
                                groupListDeltaSeconds[key] = groupListDeltaSeconds.GetValueOrDefault(key) - deltaSeconds;
                            }
                        }
                    }

                    if (newGroupId.HasValue || newGroupListId.HasValue)
                    {
                        foreach (var hour in newTime.StartLocal.StartHour().Through(newTime.EndLocal.EndHour()))
                        {
                            var deltaSeconds = Convert.ToInt32(hour.GetDuration(newTime.StartLocal, newTime.EndLocal).TotalSeconds);
                            if (newGroupId.HasValue && IsGroupTypeValidForGroupTime(entityCache.GroupCache[newGroupId.Value].ReportGroupType))
                            {
                                var key = new GroupTimeChangeKey(newGroupId.Value, hour);
                                groupDeltaSeconds[key] = groupDeltaSeconds.GetValueOrDefault(key) + deltaSeconds;
                            }

                            if (newGroupListId.HasValue && IsGroupTypeValidForGroupTime(entityCache.GroupListCache[newGroupListId.Value].ReportGroupType))
                            {
                                var key = new GroupTimeChangeKey(newGroupListId.Value, hour);
                                groupListDeltaSeconds[key] = groupListDeltaSeconds.GetValueOrDefault(key) + deltaSeconds;
                            }
                        }
                    }
                }

                // Keys whose net change is zero are dropped, so no rows are written for them. The
                // common keys come from the current caches, not the before-update ones.
                return new TimeDeltas(
                    groupDeltaSeconds.Select(d => new ActivityReportTimeDelta { EntityId = d.Key.EntityId, CommonKey = new ActivityReportCommonKey(entityCache.GroupCache[d.Key.EntityId]), Hour = d.Key.Hour, DeltaSeconds = d.Value }).Where(d => d.DeltaSeconds != 0).ToArray(),
                    groupListDeltaSeconds.Select(d => new ActivityReportTimeDelta { EntityId = d.Key.EntityId, CommonKey = new ActivityReportCommonKey(entityCache.GroupListCache[d.Key.EntityId]), Hour = d.Key.Hour, DeltaSeconds = d.Value }).Where(d => d.DeltaSeconds != 0).ToArray());
            }
        }

        /// <summary>
        /// Tracks which local hours each activity touches, one entry per activity and hour start.
        /// Created activities insert all their hours and deleted activities remove all of theirs.
        /// </summary>
        private ActivityTimeTableDeltas CalculateActivityTimeTableDeltas(IEnumerable<ReportChange> createdActivities, IEnumerable<ReportChange> updatedActivities, IEnumerable<ReportChange> deletedActivities)
        {
            using (Profiler.Task("CalculateActivityTimeTableDeltas"))
            {
                var inserts = new List<ActivityTimeTableEntry>();
                var deletes = new List<ActivityTimeTableEntry>();

                foreach (var createdActivity in createdActivities ?? Enumerable.Empty<ReportChange>())
                {
                    var time = createdActivity.NewState.GetActivityTimeInterval();
                    inserts.AddRange(time.StartLocal.StartHour().Through(time.EndLocal.EndHour()).Select(e => CreateTimeTableEntry(e, createdActivity.EntityId)));
                }

                foreach (var deletedActivity in deletedActivities ?? Enumerable.Empty<ReportChange>())
                {
                    var time = deletedActivity.OldState.GetActivityTimeInterval();
                    deletes.AddRange(time.StartLocal.StartHour().Through(time.EndLocal.EndHour()).Select(e => CreateTimeTableEntry(e, deletedActivity.EntityId)));
                }

                // Updated activities only change the hours that differ. For example, an activity
                // moved from hours 9–11 to hours 10–12 inserts hour 12 and deletes hour 9, while
                // hours 10 and 11 stay untouched.
                foreach (var updatedActivity in updatedActivities ?? Enumerable.Empty<ReportChange>())
                {
                    var oldTime = updatedActivity.OldState.GetActivityTimeInterval();
                    var newTime = updatedActivity.NewState.GetActivityTimeInterval();

                    var oldHours = oldTime.StartLocal.StartHour().Through(oldTime.EndLocal.EndHour()).ToArray();
                    var newHours = newTime.StartLocal.StartHour().Through(newTime.EndLocal.EndHour()).ToArray();

                    inserts.AddRange(newHours.Except(oldHours).Select(e => CreateTimeTableEntry(e, updatedActivity.EntityId)));
                    deletes.AddRange(oldHours.Except(newHours).Select(e => CreateTimeTableEntry(e, updatedActivity.EntityId)));
                }

                return new ActivityTimeTableDeltas(inserts.ToArray(), deletes.ToArray());
            }
        }

        /// <summary>
        /// The byte stored on a cached group or group list is cast back to ReportGroupType before
        /// the membership check.
        /// </summary>
        private bool IsGroupTypeValidForGroupTime(byte groupType) => ValidGroupTimeReportGroupTypes.Contains((ReportGroupType)groupType);

        private readonly IActivityReportDatabase _database;
        /// <summary>
        /// Used only in UpdateReportAsync, to build the entity cache and to fill activity source
        /// ids.
        /// </summary>
        private readonly ITimelineService _timelineService;
        private readonly EnvironmentReportUpdater _environmentReportUpdater;
        private readonly UserReportUpdater _userReportUpdater;
        private readonly TeamReportUpdater _teamReportUpdater;
        private readonly CategoryReportUpdater _categoryReportUpdater;

        /// <summary>
        /// Stores only the hour's start time, so an entry identifies an activity by id and hour
        /// start.
        /// </summary>
        internal static ActivityTimeTableEntry CreateTimeTableEntry(Hour hour, int activityId) => new ActivityTimeTableEntry { Hour = hour.StartDateTime, ActivityId = activityId };
    }
}
