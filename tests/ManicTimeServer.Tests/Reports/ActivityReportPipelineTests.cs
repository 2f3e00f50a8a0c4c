/*
 * Runs the activity report pipeline from stored timelines to report rows. It seeds a user, team
 * and environment, starts every startup service, and stores a tag timeline and an application
 * timeline. It waits until the report's subscription reaches each timeline's last change id, and
 * then checks report tables with SQL. It moves the tag activity and then deletes it, checking
 * again after each step. Errors published by ReportUpdateController are collected and shown in the
 * message when a wait fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.StartupServices;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Teams;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics;
using Shared.Storage.Users;
using Xunit;

namespace ManicTimeServer.Tests.Reports
{
    public class ActivityReportPipelineTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public async Task StoredTimelinesBecomeReportRowsAndFollowTheirUpdatesAndDeletes(string databaseType)
        {
            using var server = new TestServer(databaseType: databaseType);
            Assert.True(server.Start());
            await server.Resolve<UserDatabase>().SaveUserAsync(new ServerUser { UserId = 1, UserKey = "u1", Username = "ann", Name = "Ann" }, None);
            await server.Resolve<TeamDatabase>().SaveAsync(Team.CreateNew("Team A"), None);
            await server.Resolve<TimelineEnvironmentDatabase>().SaveAsync(new TimelineEnvironment { EnvironmentId = "e1", DeviceName = "pc" }, None);
            var errors = new List<Exception>();
            // Report events can arrive on other threads, so the error list is only touched under
            // its lock.
            using var _ = server.Resolve<ReportUpdateController>().Observe().Subscribe(e => { if (e.Exception != null) lock (errors) errors.Add(e.Exception); });
            var services = server.Resolve<IEnumerable<IStartupService>>().ToArray();
            foreach (var service in services)
                await service.StartAsync(None);
            try
            {
                var timelines = server.Resolve<ITimelineService>();
                // A tag activity on list 2 from 10:40 to 12:15 at +2. Its change id 3 is the
                // position the tags wait below must reach.
                var tagActivity = Change.CreateNew(Id(3), EntityTypes.Activity, 3, Activity(10, 40, 12, 15, ("groupListId", 2)));
                var tags = await timelines.AddChangesAsync(NewTimeline("tags", ChangeLogSchemas.Tag), new[]
                {
                    Change.CreateNew(Id(1), EntityTypes.Group, 1, Values(("key", "Work"), ("name", "Work"), ("color", "f00"))),
                    Change.CreateNew(Id(2), EntityTypes.GroupList, 2, Values(("groupIds", new[] { 1 }))),
                    tagActivity
                }, null, null, false, None);
                await timelines.AddChangesAsync(NewTimeline("apps", ChangeLogSchemas.Application), new[]
                {
                    Change.CreateNew(Id(1), EntityTypes.Group, 1, Values(("key", "app.exe"), ("name", "App"), ("color", "0f0"))),
                    Change.CreateNew(Id(2), EntityTypes.Activity, 2, Activity(9, 0, 9, 30, ("groupId", 1)))
                }, null, null, false, None);
                await WaitForAsync(server, "p-tags", Id(3), errors);
                await WaitForAsync(server, "p-apps", Id(2), errors);

                Assert.Equal(new[] { "Work|2|10:40" }, Rows(server, "select a.Name, a.GroupListId, substr(cast(a.StartLocalTime as varchar(19)), 12, 5) from Ar_Activity a join Report r on r.ReportId = a.ReportId where r.TimelinePublishKey = 'p-tags'"));
                // The activity spans hours 10, 11 and 12. The per-hour totals are 10:40-11:00 =
                // 1200 s, 11:00-12:00 = 3600 s and 12:00-12:15 = 900 s.
                Assert.Equal(new[] { "10", "11", "12" }, Rows(server, "select substr(cast(Hour as varchar(19)), 12, 2) from Ar_ActivityByHour where ActivityId = 3 order by Hour"));
                Assert.Equal(new[] { "10|1200", "11|3600", "12|900" }, Rows(server, "select substr(cast(Hour as varchar(19)), 12, 2), TotalSeconds from Ar_TagListByDay order by Hour"));
                // The common group list keeps the key in upper case next to the name, "WORK|Work".
                Assert.Equal(new[] { "WORK|Work" }, Rows(server, "select UpperKey, Name from Ar_CommonGroupList"));
                // The application activity from 9:00 to 9:30 adds up to 1800 seconds.
                Assert.Equal(new[] { "1800" }, Rows(server, "select TotalSeconds from Ar_ApplicationByDay"));
                Assert.Equal(new[] { "App" }, Rows(server, "select g.Name from Ar_CommonGroup g join Ar_Activity a on a.CommonGroupId = g.CommonId"));
                // The user, team and environment saved before the services started also appear in
                // the report tables.
                Assert.Equal(new[] { "ann|Team A|pc" }, Rows(server, "select (select Username from Ar_User), (select Name from Ar_Team), (select DeviceName from Ar_Environment)"));

                // Change 4 moves activity 3 to 11:00-11:30, so only hour 11 remains, with 1800
                // seconds.
                var moved = tagActivity.CreateUpdate(Id(4), Activity(11, 0, 11, 30, ("groupListId", 2)));
                tags = await timelines.AddChangesAsync(tags, new[] { moved }, null, null, false, None);
                await WaitForAsync(server, "p-tags", Id(4), errors);
                Assert.Equal(new[] { "11" }, Rows(server, "select substr(cast(Hour as varchar(19)), 12, 2) from Ar_ActivityByHour where ActivityId = 3"));
                Assert.Equal(new[] { "11|1800" }, Rows(server, "select substr(cast(Hour as varchar(19)), 12, 2), TotalSeconds from Ar_TagListByDay"));

                // Deleting with change 5 removes activity 3 from both activity tables and leaves
                // no tag list totals at all.
                await timelines.AddChangesAsync(tags, new[] { moved.CreateDelete(Id(5)) }, null, null, false, None);
                await WaitForAsync(server, "p-tags", Id(5), errors);
                Assert.Empty(Rows(server, "select ActivityId from Ar_Activity where ActivityId = 3 union all select ActivityId from Ar_ActivityByHour where ActivityId = 3 union all select CommonId from Ar_TagListByDay"));
            }
            finally
            {
                // Services stop in reverse start order even if an assertion failed.
                foreach (var service in services.Reverse())
                    await service.StopAsync(None);
            }
        }

        /// <summary>
        /// Opens the report database synchronously and returns one string per row. Columns are
        /// joined with "|" and DateTime values are written as yyyy-MM-dd HH:mm:ss. The editing
        /// tests use it too.
        /// </summary>
        internal static string[] Rows(TestServer server, string sql)
        {
            var database = server.Resolve<ISqlDatabaseProvider>().GetDatabase(server.Resolve<ISqlActivityReportDatabaseProvider>().ConnectionInfo);
            using var connection = database.OpenConnectionAsync(None).GetAwaiter().GetResult();
            return connection.EnumerateValues(sql).Select(r => string.Join("|", r.Select(v => v is DateTime time ? time.ToString("yyyy-MM-dd HH:mm:ss") : v))).ToArray();
        }

        private static async Task WaitForAsync(TestServer server, string publishKey, RandomSequence lastChange, List<Exception> errors)
        {
            // A null report fails the check just as a subscription position short of lastChange
            // does, and the message lists the errors collected so far.
            var report = await server.Resolve<ReportService>().WaitForReportAsync("ActivityReport", publishKey, lastChange, TimeSpan.FromSeconds(30), None);
            lock (errors)
                Assert.True(Equals(report?.SubscriptionPosition, lastChange), string.Join(Environment.NewLine, errors));
        }

        /// <summary>
        /// Change ids in these tests use the given sequence number and 1 as the second part.
        /// </summary>
        private static RandomSequence Id(int sequence) => new RandomSequence(sequence, 1);

        private static Timeline NewTimeline(string key, ChangeLogSchema schema) => new Timeline { TimelineKey = key, PublishKey = "p-" + key, Name = key, Schema = schema, OwnerId = 1 };

        /// <summary>
        /// Builds an activity on 2024-03-04 at +2 hours from the given group pair, the time
        /// interval field and isActive true.
        /// </summary>
        private static EntityValues Activity(int startHour, int startMinute, int endHour, int endMinute, (string, object) group)
        {
            var day = new DateTimeOffset(2024, 3, 4, 0, 0, 0, TimeSpan.FromHours(2));
            var time = new ActivityTimeInterval(day.AddHours(startHour).AddMinutes(startMinute), day.AddHours(endHour).AddMinutes(endMinute)).CreateFieldValue();
            return Values(group, (time.Key, time.Value), ("isActive", true));
        }

        /// <summary>
        /// Turns (key, value) pairs into EntityValues in their given order. The editing tests use
        /// it too.
        /// </summary>
        internal static EntityValues Values(params (string Key, object Value)[] values) => new EntityValues(values.Select(v => new KeyValuePair<string, object>(v.Key, v.Value)));
    }
}
