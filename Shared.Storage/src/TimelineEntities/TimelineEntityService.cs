/*
 * Applies changes to a timeline only when its activity report is current, and looks up existing
 * entity changes through that report. UpdateAsync waits for the report to reach the timeline's
 * last change and gives the caller's callback generators for new change ids and entity ids. It
 * then checks that the report has not moved before writing through AddChangesAsync. The
 * GetExistingChangesAsync overloads turn entity ids or keys into current change ids via the report
 * database, then load those changes from the timeline service; GetDuplicateKeyEntityIdAsync builds
 * on the key overload.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.SystemInformation;
using ManicTime.Storage;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Schema = Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.TimelineEntities
{
    public class TimelineEntityService
    {
        private readonly ReportService _reportService;
        private readonly IActivityReportDatabase _activityReportDatabase;
        private readonly ITimelineService _timelineService;
        private readonly IDeviceInfoReader _deviceInfoReader;

        public TimelineEntityService(ReportService reportService, IActivityReportDatabase activityReportDatabase,
                                     ITimelineService timelineService, IDeviceInfoReader deviceInfoReader)
        {
            _reportService = reportService;
            _activityReportDatabase = activityReportDatabase;
            _timelineService = timelineService;
            _deviceInfoReader = deviceInfoReader;
        }

        public Task<Tuple<Timeline, Change[]>> UpdateAsync(
            Timeline timeline, Func<Func<RandomSequence>, CancellationToken, Task<Change[]>> getChangesToAddAsync,
            CancellationToken cancellationToken)
        {
            // Adapts a callback that needs no entity ids by dropping the entity id generator it is
            // given.
            return UpdateAsync(timeline, (getNextChangeId, getNextEntityId, ct) => getChangesToAddAsync(getNextChangeId, ct), cancellationToken);
        }

        // getChangesToAddAsync needs:
        // - next change id generator function
        // - next entity id generator function
        // - cancellationToken
        public async Task<Tuple<Timeline, Change[]>> UpdateAsync(
            Timeline timeline, Func<Func<RandomSequence>, Func<int>, CancellationToken, Task<Change[]>> getChangesToAddAsync,
            CancellationToken cancellationToken)
        {
            // update report if needed

            var activityReport = await _reportService
                .WaitForReportAsync(ReportNames.Get<ActivityReportGenerator>(), timeline.PublishKey, timeline.GetLastChangeId(),
                                    TimeSpan.FromSeconds(5), cancellationToken)
                .ConfigureAwait(false);

            // The report must sit exactly at the timeline's last change id; a missing report, or
            // one at any other position after the five-second wait, makes the update fail rather
            // than work from old entity data. Equals also passes when both sides are null.
            if (!Equals(activityReport?.SubscriptionPosition, timeline.GetLastChangeId()))
            {
                throw new InvalidOperationException(
                    $"Report for timeline '{timeline.TimelineKey}' is not up-to-date. " +
                    $"Timeline last change is '{timeline.GetLastChangeId()}', report subscription position is '{activityReport?.SubscriptionPosition}'.");
            }

            // changeId generator
            var changeId = timeline.GetLastChangeId();
            // Each call advances the captured id and returns it, so the first call gives the id
            // after the timeline's last change and later calls continue from there.
            RandomSequence GetNextChangeId() => changeId = changeId.Next();

            // entityId generator
            var entityId = timeline.EntityId;
            // Pre-increment: with timeline.EntityId at 7, the first call returns 8 and the next
            // returns 9. The counter is local, so the timeline object itself is not changed here.
            int GetNextEntityId() => ++entityId;

            // get changes
            var changesToAdd = await getChangesToAddAsync(GetNextChangeId, GetNextEntityId, cancellationToken).ConfigureAwait(false);

            // add changes to timeline
            if (changesToAdd.Any())
            {
                // check that report is not updated and it is same as of getting timeline entities
                await AssertReportNotUpdatedAsync(timeline.PublishKey, activityReport, cancellationToken).ConfigureAwait(false);
                // The returned timeline replaces the input in the result; when the callback
                // returns no changes, nothing is written, the second report check is skipped and
                // the input timeline is returned as is.
                timeline = await AddChangesAsync(timeline, changesToAdd, cancellationToken).ConfigureAwait(false);
            }

            // done
            return Tuple.Create(timeline, changesToAdd);
        }

        public Task<Report> WaitForActivityReportAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            // Defaults the wait to five seconds, the same timeout UpdateAsync uses.
            return WaitForActivityReportAsync(timeline, TimeSpan.FromSeconds(5), cancellationToken);
        }
        
        public async Task<Report> WaitForActivityReportAsync(Timeline timeline, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Waits for the report at the last change's sequence number, or at 0 for a timeline
            // without changes.
            var report = await _reportService
                .WaitForReportAsync(ReportNames.Get<ActivityReportGenerator>(), timeline.PublishKey, timeline.GetLastChangeId()?.Sequence ?? 0, timeout, cancellationToken)
                .ConfigureAwait(false);

            // A null report from the wait becomes an exception, so callers never receive null.
            if (report == null)
            {
                throw new InvalidOperationException($"Report for timeline '{timeline.TimelineKey}' is not up-to-date. " +
                                                    $"Timeline last change is '{timeline.GetLastChangeId()}'.");
            }

            return report;
        }

        public async Task AssertReportNotUpdatedAsync(string timelinePublishKey, Report report, CancellationToken cancellationToken)
        {
            var currentReport = await _activityReportDatabase.GetReportAsync(timelinePublishKey, cancellationToken).ConfigureAwait(false);
            // Compares subscription positions only; equal positions, including both being missing,
            // pass. UpdateAsync calls this just before writing, so entity lookups made against the
            // earlier report still match what the database holds.
            if (!Equals(report?.SubscriptionPosition, currentReport?.SubscriptionPosition))
            {
                throw new InvalidOperationException("Report has changed during processing. " +
                                                    $"Old timestamp is '{report?.Timestamp}', new timestamp is '{currentReport?.Timestamp}'.");
            }
        }

        // returns entity id with duplicate key
        public async Task<int?> GetDuplicateKeyEntityIdAsync(Timeline timeline, Change change, CancellationToken cancellationToken)
        {
            // return if can't check duplicate key
            // 1. for delete
            if (change.ChangeType == ChangeType.Delete)
                return null;

            var keyFieldName = timeline.Schema.EntityTypes[change.EntityType].KeyFieldName;

            // 2. key is not defined for entity type
            if (keyFieldName == null)
                return null;

            // 3. update when key field was not changed
            if (change.ChangeType == ChangeType.Update && !change.OldValues.ContainsKey(keyFieldName))
                return null;

            // get key
            var key = change.NewValues.GetValue<string>(keyFieldName);

            // return entity id of change with same key
            var entitiesWithSameKey = await GetExistingChangesAsync(timeline, change.EntityType, new[] { key }, cancellationToken);
            // The lookup uses the key overload of GetExistingChangesAsync, which supports only
            // folders, groups and group lists, so other entity types with a key field throw there.
            // SingleOrDefault throws if more than one live entity matches, for example two folders
            // whose keys differ only in case.
            var entityIdWithSameKey = entitiesWithSameKey.SingleOrDefault()?.EntityId;
            // A match on the change's own entity is not a duplicate. For example, a change to
            // entity 5 with key "a" returns 9 when folder entity 9 already holds "A", but returns
            // null when the match is entity 5 itself or there is no match.
            return entityIdWithSameKey == change.EntityId ? null : entityIdWithSameKey;
        }

        public async Task<Change[]> GetExistingChangesAsync(Timeline timeline, string entityType,
                                                            int[] entityIds, CancellationToken cancellationToken)
        {
            // An empty id list returns at once without querying the report database.
            if (!entityIds.Any())
                return new Change[0];

            RandomSequence[] changeIds;

            // Each supported entity type is read from its own report table and reduced to the
            // change id that currently describes each entity.
            if (entityType == Schema.EntityTypes.Folder)
            {
                var folders = await _activityReportDatabase.EntityReportDatabase
                                                           .GetFoldersAsync(timeline.PublishKey, entityIds, cancellationToken)
                                                           .ConfigureAwait(false);
                changeIds = folders.Select(f => f.CurrentChangeId).ToArray();
            }

            else if (entityType == Schema.EntityTypes.Group)
            {
                var groups = await _activityReportDatabase.EntityReportDatabase
                                                          .GetGroupsAsync(timeline.PublishKey, entityIds, cancellationToken)
                                                          .ConfigureAwait(false);
                changeIds = groups.Select(g => g.CurrentChangeId).ToArray();
            }

            else if (entityType == Schema.EntityTypes.GroupList)
            {
                var groupLists = await _activityReportDatabase.EntityReportDatabase
                                                              .GetGroupListsAsync(timeline.PublishKey, entityIds, cancellationToken)
                                                              .ConfigureAwait(false);
                changeIds = groupLists.Select(gl => gl.CurrentChangeId).ToArray();
            }

            else if (entityType == Schema.EntityTypes.Activity)
            {
                var activities = await _activityReportDatabase
                                       .GetActivitiesAsync(timeline.PublishKey, entityIds, cancellationToken)
                                       .ConfigureAwait(false);
                // Activities are read from the activity report database directly, not from its
                // EntityReportDatabase, and only this id-based overload supports them.
                changeIds = activities.Select(a => a.CurrentChangeId).ToArray();
            }

            else
            {
                throw new ArgumentOutOfRangeException(nameof(entityType), entityType, "Unsupported entity type.");
            }

            return await GetExistingChangesAsync(timeline, changeIds, cancellationToken).ConfigureAwait(false);
        }

        public async Task<Change[]> GetExistingChangesAsync(Timeline timeline, string entityType,
                                                            string[] entityKeys, CancellationToken cancellationToken)
        {
            if (!entityKeys.Any())
                return new Change[0];

            RandomSequence[] changeIds;

            if (entityType == Schema.EntityTypes.Folder)
            {
                // Folders are loaded unfiltered and matched here by key, ignoring case; groups
                // and group lists are filtered by the database.
                var folders = await _activityReportDatabase.EntityReportDatabase
                                                           .GetFoldersAsync(timeline.PublishKey, null, cancellationToken)
                                                           .ConfigureAwait(false);

                // A folder matches if its key equals any requested key ignoring case; for example,
                // a request for "work" selects a folder keyed "Work".
                changeIds = folders.Where(f => entityKeys.Contains(f.Key, StringComparer.OrdinalIgnoreCase))
                                   .Select(f => f.CurrentChangeId).ToArray();
            }

            else if (entityType == Schema.EntityTypes.Group)
            {
                var groups = await _activityReportDatabase.EntityReportDatabase
                                                          .GetGroupsAsync(timeline.PublishKey, entityKeys, cancellationToken)
                                                          .ConfigureAwait(false);
                // Group and group list keys are matched by the database, so its comparison rules
                // apply there rather than the case-insensitive match used for folders.
                changeIds = groups.Select(g => g.CurrentChangeId).ToArray();
            }

            else if (entityType == Schema.EntityTypes.GroupList)
            {
                var groupLists = await _activityReportDatabase.EntityReportDatabase
                                                              .GetGroupListsAsync(timeline.PublishKey, entityKeys, cancellationToken)
                                                              .ConfigureAwait(false);
                changeIds = groupLists.Select(gl => gl.CurrentChangeId).ToArray();
            }

            else
            {
                throw new ArgumentOutOfRangeException(nameof(entityType), entityType, "Unsupported entity type.");
            }

            return await GetExistingChangesAsync(timeline, changeIds, cancellationToken).ConfigureAwait(false);
        }

        public async Task<Change[]> GetExistingChangesAsync(Timeline timeline, RandomSequence[] changeIds, CancellationToken cancellationToken)
        {
            // return if no entities

            if (!changeIds.Any())
                return new Change[0];

            // get changes

            var changes = await _timelineService.GetChangesAsync(timeline.TimelineKey, changeIds, cancellationToken).ConfigureAwait(false);
            // Changes of type Delete are dropped, so an entity whose current change deletes it
            // counts as not existing.
            return changes.Changes.Where(c => c.ChangeType != ChangeType.Delete).ToArray();
        }

        /// <summary>
        /// Returns the timeline as updated by the timeline service, which UpdateAsync then passes
        /// back to its caller.
        /// </summary>
        public async Task<Timeline> AddChangesAsync(Timeline timeline, Change[] changes, CancellationToken cancellationToken)
        {
            // The environment sent with the changes is rebuilt from the current system and device
            // information on each call.
            var systemInfo = SystemInfo.Current;
            var deviceInfo = await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
            var systemEnvironmnet = SystemEnvironment.CreateCurrent(systemInfo, deviceInfo);

            return await _timelineService
                         .AddChangesAsync(timeline, changes, null, systemEnvironmnet, false, cancellationToken)
                         .ConfigureAwait(false);
        }
    }
}
