/*
 * Drives timeline editing end to end. Each test seeds a timeline, applies edits built by the
 * change generators through TimelineEntityService, waits until the activity report reflects the
 * edit, and then reads report tables with SQL. EditedTimeline owns the test server and the startup
 * services it started. It also keeps the Timeline returned by the latest update, so each edit
 * starts from the newest change id. Rows come back as pipe-joined strings with times cut to HH:mm,
 * for example "20|12|09:00|10:00" is activity 20 on group list 12 from 9 to 10.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using ManicTimeServer.Tests.Reports;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Tags;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Tagging;
using Shared.Storage.Teams;
using Shared.Storage.TimelineEntities;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace ManicTimeServer.Tests.Editing
{
    /// <summary>
    /// Each edit goes through the program's TimelineEntityService to a stored tag timeline with
    /// groups A(1), B(2), C(3), group lists 10 [A], 11 [B], 12 [A, B], 13 [C] and activities
    /// 20 (10, 9-10), 21 (11, 10-12), 22 (12, 13-14), 23 (13, 15-16), and is read back from its report.
    /// </summary>
    public class EditingJobTests
    {
        private static readonly CancellationToken None = CancellationToken.None;
        /// <summary>
        /// Every time in these tests is an hour offset from this day, and At pins it to a zero UTC
        /// offset.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2024, 3, 4);

        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public async Task ActivitiesAreUpdatedCutDeletedAndRepointed(string databaseType)
        {
            await using var timeline = await EditedTimeline.StoreAsync(databaseType, ChangeLogSchemas.Tag, TagChanges());
            var activities = timeline.Resolve<ActivityServiceChangeGenerator>();

            // Activity 20 moves to list 12. Cutting 10:30-11:00 out of activity 21 (10:00-12:00)
            // keeps the first piece, 10:00-10:30, under id 21. The rest, 11:00-12:00, becomes
            // activity 24, whose id comes from newId.
            await timeline.EditAsync((t, next, _) => activities.UpdateActivitiesAsync(t, new Dictionary<int, EntityValues> { [20] = Values(("groupListId", 12)) }, next, None));
            await timeline.EditAsync((t, next, newId) => activities.DeleteActivitiesAsync(t, new[] { Interval.Create(Day.AddHours(10.5), Day.AddHours(11)) }, next, newId, None));
            Assert.Equal(new[] { "20|12|09:00|10:00", "21|11|10:00|10:30", "22|12|13:00|14:00", "23|13|15:00|16:00", "24|11|11:00|12:00" }, timeline.Activities());

            // Activity 22 is deleted by id. The delete below uses change id 11, the last seed
            // change, which created activity 23, so 23 goes too. List 11 is then replaced by 10,
            // which repoints activities 21 and 24.
            await timeline.EditAsync((t, next, _) => activities.DeleteActivitiesAsync(t, new[] { 22 }, next, None));
            await timeline.EditAsync((t, next, _) => activities.DeleteActivitiesAsync(t, new[] { new RandomSequence(11, 1) }, next, None));
            await timeline.EditAsync((t, next, _) => activities.ReplaceActivitiesGroupListAsync(t, new[] { 11 }, 10, next, None));

            Assert.Equal(new[] { "20|12|09:00|10:00", "21|10|10:00|10:30", "24|10|11:00|12:00" }, timeline.Activities());
        }

        [Fact]
        public async Task WaitingForAnEditsReportDoesNotHoldUpTheReportsSubscription()
        {
            await using var timeline = await EditedTimeline.StoreAsync("SQLite", ChangeLogSchemas.Tag, TagChanges());
            var activities = timeline.Resolve<ActivityServiceChangeGenerator>();
            var entities = timeline.Resolve<TimelineEntityService>();
            var subscriptions = timeline.Resolve<ITimelineService>();

            // This edit bypasses EditedTimeline.EditAsync so that the returned timeline and the
            // wait for its report happen right here.
            var (edited, _) = await entities.UpdateAsync(timeline.Timeline, (next, _, _) => activities.DeleteActivitiesAsync(timeline.Timeline, new[] { 22 }, next, None), None).ConfigureAwait(false);
            await entities.WaitForActivityReportAsync(edited, TimeSpan.FromSeconds(30), None).ConfigureAwait(false);

            // The test goes on where the wait ended and does not yield: a wait that ended inside the
            // report generator would hold it up before it moves its subscription to the report.
            Assert.True(SpinWait.SpinUntil(() => Equals(edited.GetLastChangeId(), subscriptions
                .GetSubscriptionAsync(ReportNames.GetPublicName(ReportNames.Get<ActivityReportGenerator>()), edited.PublishKey, None).GetAwaiter().GetResult().Position), TimeSpan.FromSeconds(5)));
        }

        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public async Task UndoRevertsATrailingRangeAndRecreatesDeletedEntitiesUnderNewIds(string databaseType)
        {
            await using var timeline = await EditedTimeline.StoreAsync(databaseType, ChangeLogSchemas.Tag, TagChanges());
            var activities = timeline.Resolve<ActivityServiceChangeGenerator>();
            var groupLists = timeline.Resolve<GroupListServiceChangeGenerator>();
            // Rows are compared by times and group ids, not by entity ids, because undo brings
            // deleted entities back under new ids.
            const string ActivitiesWithGroups = "select substr(cast(StartLocalTime as varchar(19)), 12, 5), substr(cast(EndLocalTime as varchar(19)), 12, 5), l.GroupIds from Ar_Activity a join Ar_GroupList l on l.GroupListId = a.GroupListId order by StartLocalTime";
            var before = timeline.Rows(ActivitiesWithGroups);

            // A single edit makes three kinds of change: it moves 21 to 10:00-11:00, creates an
            // activity from 17:00 to 18:00 on list 11 under a newId id, and deletes group list 10
            // with true.
            var edit = await timeline.EditAsync(async (t, next, newId) => (await activities.UpdateActivitiesAsync(t, new Dictionary<int, EntityValues> { [21] = Values(Time(10, 11)) }, next, None))
                .Append(Change.CreateNew(next(), EntityTypes.Activity, newId(), Values(("groupListId", 11), Time(17, 18).Single())))
                .Concat(await groupLists.DeleteGroupListsAsync(t, new[] { 10 }, true, next, None)).ToArray());
            Assert.NotEqual(before, timeline.Rows(ActivitiesWithGroups));

            // The undo range runs from the edit's first change id to its last. Its New changes
            // recreate what the edit deleted, under ids 25 and 26.
            var undo = await timeline.EditAsync((t, _, _) => activities.CreateUndoChangesAsync(t, new RandomSequenceRange(edit.First().ChangeId, edit.Last().ChangeId), None));

            Assert.Equal(before, timeline.Rows(ActivitiesWithGroups));
            Assert.Equal(new[] { 25, 26 }, undo.Where(c => c.ChangeType == ChangeType.New).Select(c => c.EntityId).OrderBy(id => id));
            // Undoing the same range a second time yields no changes, so a range that has been
            // reverted is not reverted again.
            Assert.Empty(await timeline.EditAsync((t, _, _) => activities.CreateUndoChangesAsync(t, new RandomSequenceRange(edit.First().ChangeId, edit.Last().ChangeId), None)));
        }

        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public async Task GroupListsAreMergedOnlyWhenAskedAndUnusedOnesAreCleaned(string databaseType)
        {
            await using var timeline = await EditedTimeline.StoreAsync(databaseType, ChangeLogSchemas.Tag, TagChanges());
            var groupLists = timeline.Resolve<GroupListServiceChangeGenerator>();

            // List 13 is still used by activity 23, and with false the delete is refused with
            // InvalidOperationException; with true, as further down, it goes through.
            await Assert.ThrowsAsync<InvalidOperationException>(() => timeline.EditAsync((t, next, _) => groupLists.DeleteGroupListsAsync(t, new[] { 13 }, false, next, None)));
            // Removing group 2 leaves list 12 as [A], the same as list 10, and list 11 with no
            // groups. Without the merge flag this throws TimelineEntityMergeRequiredException.
            // With it, activity 22 moves to list 10 and activity 21, which only had B, is removed.
            await Assert.ThrowsAsync<TimelineEntityMergeRequiredException>(() => timeline.EditAsync((t, next, _) => groupLists.RemoveGroupsFromGroupListsAsync(t, new[] { 2 }, true, false, next, None)));
            await timeline.EditAsync((t, next, _) => groupLists.RemoveGroupsFromGroupListsAsync(t, new[] { 2 }, true, true, next, None));
            Assert.Equal(new[] { "20|10|09:00|10:00", "22|10|13:00|14:00", "23|13|15:00|16:00" }, timeline.Activities());

            // Group 3 is replaced by 2, so list 13 becomes [2]. It is then set to [2,3] and given
            // a colour, and only lists 10 and 13 remain.
            await timeline.EditAsync((t, next, _) => groupLists.ReplaceGroupsInGroupListsAsync(t, new[] { 3 }, 2, false, null, next, None));
            await timeline.EditAsync((t, next, _) => groupLists.UpdateGroupListGroups(t, new Dictionary<int, int[]> { [13] = new[] { 2, 3 } }, false, null, next, None));
            await timeline.EditAsync((t, next, _) => groupLists.UpdateGroupListsAsync(t, new Dictionary<int, EntityValues> { [13] = Values(("color", "123456")) }, next, None));
            Assert.Equal(new[] { "10|[1]|", "13|[2,3]|123456" }, timeline.Rows("select GroupListId, GroupIds, Color from Ar_GroupList order by GroupListId"));

            // Deleting list 13 with true also removes activity 23. The clean step then leaves only
            // group 1, because groups 2 and 3 are used by no remaining list.
            await timeline.EditAsync((t, next, _) => groupLists.DeleteGroupListsAsync(t, new[] { 13 }, true, next, None));
            await timeline.EditAsync((t, next, _) => groupLists.CleanGroupListsAsync(t, next, None));
            Assert.Equal(new[] { "1" }, timeline.Rows("select GroupId from Ar_Group"));
            Assert.Equal(new[] { "20|10|09:00|10:00", "22|10|13:00|14:00" }, timeline.Activities());
        }

        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public async Task SavedTagsBecomeActivitiesWithNewGroupsAndTheOldOnesAreCut(string databaseType)
        {
            await using var timeline = await EditedTimeline.StoreAsync(databaseType, ChangeLogSchemas.Tag, TagChanges());
            var entities = timeline.Resolve<TimelineEntityService>();
            var report = timeline.Resolve<IActivityReportDatabase>().EntityReportDatabase;

            await timeline.EditAsync(async (t, _, _) =>
            {
                var existing = new[] { new TagActivityToSave(20, "A", null, new ActivityTimeInterval(At(9), At(10))) };
                // Overwrite mode with D at 9:30-10:00 over A at 9:00-10:00 cuts activity 20 to
                // 9:00-9:30. The new ids 24, 25 and 26 go to group D, its list [24] and the new
                // activity.
                var updates = TagServiceHelper.GetActivitiyUpdates(existing, new[] { new TagActivityToSave(null, "D", "call", new ActivityTimeInterval(At(9.5), At(10))) }, TagMode.Overwrite);
                // Current groups and group lists from the report are keyed by Key, so
                // CreateChanges can reuse ones that exist and create the missing D.
                var groups = (await report.GetGroupsAsync(t.PublishKey, None)).ToDictionary(g => g.Key);
                var lists = (await report.GetGroupListsAsync(t.PublishKey, None)).ToDictionary(l => l.Key);
                var existingChanges = await entities.GetExistingChangesAsync(t, EntityTypes.Activity, new[] { 20 }, None);
                return TagServiceHelper.CreateChanges(updates, existingChanges, t.EntityId, t.GetLastChangeId(), groups, lists, new Dictionary<string, GroupColor>(), new Dictionary<string, string>());
            });

            Assert.Equal(new[] { "20|10|09:00|09:30", "21|11|10:00|12:00", "22|12|13:00|14:00", "23|13|15:00|16:00", "26|25|09:30|10:00" }, timeline.Activities());
            Assert.Equal(new[] { "D|D|[24]" }, timeline.Rows("select g.Key, l.Name, l.GroupIds from Ar_Group g join Ar_GroupList l on l.GroupListId = 25 where g.GroupId = 24"));
        }

        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public async Task FoldersAreReadOnceTheReportHasThemAndAreFoundByKey(string databaseType)
        {
            // Two folders on an application timeline, stored with false so StoreAsync does not
            // wait for the activity report.
            await using var timeline = await EditedTimeline.StoreAsync(databaseType, ChangeLogSchemas.Application, new[]
            {
                Change.CreateNew(new RandomSequence(1, 1), EntityTypes.Folder, 1, Values(("key", "work"), ("name", "Work"), ("color", "f00"))),
                Change.CreateNew(new RandomSequence(2, 1), EntityTypes.Folder, 2, Values(("key", "play"), ("name", "Play"), ("color", "0f0")))
            }, false);
            var folders = timeline.Resolve<FolderReader>();

            Assert.Equal(new[] { "Play", "Work" }, (await folders.GetFoldersAsync(timeline.Timeline, true, None)).Select(f => f.Name).OrderBy(n => n));
            Assert.Equal("Play", Assert.Single(await folders.GetFoldersAsync(timeline.Timeline, new[] { 2 }, false, None)).Name);
            var sameKey = Change.CreateNew(new RandomSequence(3, 1), EntityTypes.Folder, 3, Values(("key", "WORK"), ("name", "Work 2")));
            // Key duplicates are found regardless of case: "WORK" matches folder 1, whose key is
            // "work".
            Assert.Equal(1, await timeline.Resolve<TimelineEntityService>().GetDuplicateKeyEntityIdAsync(timeline.Timeline, sameKey, None));
        }

        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public async Task TeamMembershipChangesReachTheTeamReport(string databaseType)
        {
            await using var timeline = await EditedTimeline.StoreAsync(databaseType, ChangeLogSchemas.Tag, TagChanges());
            var teams = timeline.Resolve<TeamDatabase>();
            const string Members = "select Name, Members from Ar_Team";

            // Team changes reach Ar_Team asynchronously, so each step polls until the expected row
            // shows up. Member 2 has a null device.
            var team = await teams.SaveAsync(Team.CreateNew("Team A").AddMembers(new TeamMember(1, "PC"), new TeamMember(2, null)), None);
            await timeline.WaitForRowsAsync(Members, r => r.Length == 1 && r[0].Contains("PC"));
            // Dropping member 1 removes the only "PC" entry, and the rename gives the row a new
            // name to wait for.
            team = await teams.SaveAsync(team.RemoveMember(1).UpdateName("Team B"), None);
            var members = await timeline.WaitForRowsAsync(Members, r => r.Length == 1 && r[0].StartsWith("Team B"));
            Assert.DoesNotContain("PC", members[0]);
            await teams.DeleteAsync(team, None);
            await timeline.WaitForRowsAsync(Members, r => r.Length == 0);
        }

        /// <summary>
        /// Each change gets the next sequence number in list order. The groups take 1-3, the lists
        /// 4-7 and the activities 8-11, so activity 23 was created by change 11.
        /// </summary>
        private static Change[] TagChanges()
        {
            var sequence = 0;
            Change Create(string type, int id, params (string, object)[] values) => Change.CreateNew(new RandomSequence(++sequence, 1), type, id, Values(values));
            (string, object) Group(int id) => ("groupListId", id);
            return new[]
            {
                Create(EntityTypes.Group, 1, ("key", "A"), ("name", "A"), ("color", "f00")),
                Create(EntityTypes.Group, 2, ("key", "B"), ("name", "B"), ("color", "0f0")),
                Create(EntityTypes.Group, 3, ("key", "C"), ("name", "C"), ("color", "00f")),
                Create(EntityTypes.GroupList, 10, ("groupIds", new[] { 1 })),
                Create(EntityTypes.GroupList, 11, ("groupIds", new[] { 2 })),
                Create(EntityTypes.GroupList, 12, ("groupIds", new[] { 1, 2 })),
                Create(EntityTypes.GroupList, 13, ("groupIds", new[] { 3 })),
                Create(EntityTypes.Activity, 20, Time(9, 10).Append(Group(10)).ToArray()),
                Create(EntityTypes.Activity, 21, Time(10, 12).Append(Group(11)).ToArray()),
                Create(EntityTypes.Activity, 22, Time(13, 14).Append(Group(12)).ToArray()),
                Create(EntityTypes.Activity, 23, Time(15, 16).Append(Group(13)).ToArray())
            };
        }

        private static DateTimeOffset At(double hour) => new DateTimeOffset(Day.AddHours(hour), TimeSpan.Zero);

        /// <summary>
        /// The interval's single key-value pair is returned as an array, so a group list pair can
        /// be appended to make an activity's values.
        /// </summary>
        private static (string, object)[] Time(double from, double to)
        {
            var time = new ActivityTimeInterval(At(from), At(to)).CreateFieldValue();
            return new[] { (time.Key, time.Value) };
        }

        private static EntityValues Values(params (string, object)[] values) => ActivityReportPipelineTests.Values(values);

        /// <summary>
        /// Holds one server with its startup services and the latest Timeline. It must be created
        /// through StoreAsync, because that is where the services are started.
        /// </summary>
        private sealed class EditedTimeline : IAsyncDisposable
        {
            private readonly TestServer _server;
            private IStartupService[] _services;

            private EditedTimeline(string databaseType)
            {
                _server = new TestServer(databaseType: databaseType);
            }

            public Timeline Timeline { get; private set; }

            /// <summary>
            /// Starts the server and then every startup service in order, stores the changes as a
            /// new timeline owned by user 1, and by default waits until the activity report has
            /// caught up.
            /// </summary>
            public static async Task<EditedTimeline> StoreAsync(string databaseType, ChangeLogSchema schema, Change[] changes, bool waitForReport = true)
            {
                var edited = new EditedTimeline(databaseType);
                Assert.True(edited._server.Start());
                edited._services = edited.Resolve<IEnumerable<IStartupService>>().ToArray();
                foreach (var service in edited._services)
                    await service.StartAsync(None);
                var timeline = new Timeline { TimelineKey = "t", PublishKey = "p-t", Name = "t", Schema = schema, OwnerId = 1 };
                edited.Timeline = await edited.Resolve<ITimelineService>().AddChangesAsync(timeline, changes, null, null, false, None);
                if (waitForReport)
                    await edited.Resolve<TimelineEntityService>().WaitForActivityReportAsync(edited.Timeline, TimeSpan.FromSeconds(30), None);
                return edited;
            }

            public T Resolve<T>() => _server.Resolve<T>();

            /// <summary>
            /// The edit callback gets the current Timeline, a source of next change ids and a
            /// source of new entity ids. The third argument of UpdateAsync is not passed on.
            /// </summary>
            public async Task<Change[]> EditAsync(Func<Timeline, Func<RandomSequence>, Func<int>, Task<Change[]>> edit)
            {
                var entities = Resolve<TimelineEntityService>();
                var (timeline, changes) = await entities.UpdateAsync(Timeline, (next, newId, _) => edit(Timeline, next, newId), None);
                Timeline = timeline;
                // Waiting here means every Rows call after an edit sees the report state that
                // includes that edit.
                await entities.WaitForActivityReportAsync(timeline, TimeSpan.FromSeconds(30), None);
                return changes;
            }

            public string[] Activities() => Rows("select ActivityId, GroupListId, substr(cast(StartLocalTime as varchar(19)), 12, 5), substr(cast(EndLocalTime as varchar(19)), 12, 5) from Ar_Activity order by ActivityId");

            public string[] Rows(string sql) => ActivityReportPipelineTests.Rows(_server, sql);

            /// <summary>
            /// Polls every 100 ms. Once about 30 seconds have passed without the condition holding,
            /// the assertion fails and its message lists the last rows.
            /// </summary>
            public async Task<string[]> WaitForRowsAsync(string sql, Func<string[], bool> condition)
            {
                for (var waited = 0; ; waited += 100)
                {
                    var rows = Rows(sql);
                    if (condition(rows))
                        return rows;
                    Assert.True(waited < 30000, string.Join(Environment.NewLine, rows));
                    await Task.Delay(100);
                }
            }

            public async ValueTask DisposeAsync()
            {
                // Services stop in the reverse of their start order, and only then is the server
                // disposed.
                foreach (var service in _services.Reverse())
                    await service.StopAsync(None);
                _server.Dispose();
            }
        }
    }
}
