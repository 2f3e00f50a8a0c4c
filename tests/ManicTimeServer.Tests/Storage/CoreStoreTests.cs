/*
 * Runs storage scenarios against a freshly started TestServer, once per database type listed in
 * TestServer.DatabaseTypes. It covers timeline changes written and read back through
 * ITimelineService, reader subscriptions guarded by timestamps, the team cache filled by its
 * startup refresh service, and server settings before and after a save. Each test builds its own
 * server in a using block, so its data folder, and on PostgreSQL its database, are removed when
 * the test ends. Services come from the program's own container rather than stubs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.StartupServices;
using Shared.Storage.Teams;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace ManicTimeServer.Tests.Storage
{
    public class CoreStoreTests
    {
        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public async Task AStoredTimelineReadsBackWithItsChangesInOrderAndWakesItsReaders(string databaseType)
        {
            using var server = new TestServer(databaseType: databaseType);
            Assert.True(server.Start());
            var timelines = server.Resolve<ITimelineService>();
            // The task is created before the write so it can catch the first TimelineCacheUpdated
            // that AddChangesAsync raises; FirstAsync completes on that one event.
            var updated = server.Resolve<IObservable<TimelineCacheUpdated>>().FirstAsync().ToTask();
            // Entity 1 gets two changes: a create at sequence 1 and an update at sequence 2 that
            // renames the group from Work to Office, so reading the update back carries Work as
            // its old name.
            var group = Change.CreateNew(new RandomSequence(1, 7), EntityTypes.Group, 1, Values(("key", "work"), ("name", "Work")));
            var changes = new[] { group, group.CreateUpdate(new RandomSequence(2, 9), Values(("key", "work"), ("name", "Office"))) };

            var stored = await timelines.AddChangesAsync(NewTimeline("t1"), changes, null, null, false, CancellationToken.None);

            Assert.Equal("t1", (await updated).TimelineKey);
            // The stored timeline reports the last change written, (2, 9), and it is the same
            // object the timeline cache now returns for t1.
            Assert.Equal(new RandomSequence(2, 9), stored.GetLastChangeId());
            Assert.Equal(1, stored.EntityId);
            Assert.Same(stored, server.Resolve<ITimelineCache>().Get("t1"));
            // Reads the changes of t1 from sequence 1 onward; both come back in sequence order, 1
            // then 2.
            var read = await timelines.GetChangesAsync("t1", 1, 10, 10, CancellationToken.None);
            Assert.Equal(new[] { 1, 2 }, read.Changes.Select(c => c.ChangeId.Sequence));
            Assert.Equal("Work", read.Changes[1].OldValues.GetValue<string>("name"));
            Assert.Equal("Office", read.Changes[1].NewValues.GetValue<string>("name"));
            // Lookup by change id matches whole ids: (2, 9) is stored, but (1, 8) differs from the
            // stored (1, 7) in its second part, so only one change is returned.
            Assert.Single((await timelines.GetChangesAsync("t1", new[] { new RandomSequence(2, 9), new RandomSequence(1, 8) }, CancellationToken.None)).Changes);

            // Sequence 4 skips 3 after the stored 2, and the store refuses the gap with
            // InvalidOperationException.
            var gap = Change.CreateNew(new RandomSequence(4, 1), EntityTypes.Group, 2, Values(("key", "home")));
            await Assert.ThrowsAsync<InvalidOperationException>(() => timelines.AddChangesAsync(stored, new[] { gap }, null, null, false, CancellationToken.None));
            // A second new timeline under the existing key t1 is refused as a concurrency
            // conflict, even with an empty change list.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => timelines.AddChangesAsync(NewTimeline("t1"), new Change[0], null, null, false, CancellationToken.None));
        }

        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public async Task ASubscriptionKeepsItsReaderPositionAndRefusesAStaleMove(string databaseType)
        {
            using var server = new TestServer(databaseType: databaseType);
            Assert.True(server.Start());
            var timelines = server.Resolve<ITimelineService>();

            var created = await timelines.SaveSubscriptionAsync(new TimelineSubscription { SubscriberName = "Report", TimelinePublishKey = "p1", Position = new RandomSequence(1, 1) }, CancellationToken.None);
            // The move passes the timestamp returned by the first save for the same subscriber and
            // publish key, shifting the position from (1, 1) to (2, 1).
            var moved = await timelines.SaveSubscriptionAsync(new TimelineSubscription { SubscriberName = "Report", TimelinePublishKey = "p1", Position = new RandomSequence(2, 1), Timestamp = created.Timestamp }, CancellationToken.None);

            Assert.Equal(new RandomSequence(2, 1), (await timelines.GetSubscriptionAsync("Report", "p1", CancellationToken.None)).Position);
            Assert.Single(await timelines.GetSubscriptionsAsync("Report", CancellationToken.None));
            Assert.Null(await timelines.GetSubscriptionAsync("Other", "p1", CancellationToken.None));
            // A save that still carries the first timestamp, already replaced by the move, is
            // refused as stale.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => timelines.SaveSubscriptionAsync(new TimelineSubscription { SubscriberName = "Report", TimelinePublishKey = "p1", Timestamp = created.Timestamp }, CancellationToken.None));
            await timelines.DeleteSubscriptionAsync("Report", "p1", CancellationToken.None);
            Assert.Null(await timelines.GetSubscriptionAsync("Report", "p1", CancellationToken.None));
            // Each accepted save returns a new timestamp, which is what makes the earlier one
            // stale.
            Assert.NotEqual(created.Timestamp, moved.Timestamp);
        }

        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public async Task TheTeamCacheRefreshPicksUpStoredTeamsAndLaterSaves(string databaseType)
        {
            using var server = new TestServer(databaseType: databaseType);
            Assert.True(server.Start());
            var teams = server.Resolve<TeamDatabase>();
            // The team with member 1 is stored before the refresh service starts, so the first
            // refresh has to load it from the database.
            var first = await teams.SaveAsync(Team.CreateNew("First").AddMembers(new TeamMember(1, null)), CancellationToken.None);
            var refresh = server.Resolve<IEnumerable<IStartupService>>().OfType<TeamCacheRefreshService>().Single();
            var cache = server.Resolve<TeamCache>();

            await refresh.StartAsync(CancellationToken.None);
            // StartAsync does not fill the cache before it returns, so the test polls until
            // exactly one team is present.
            await WaitUntil(() => cache.Teams.Length == 1);
            // The rename is saved while the service is running and before StopAsync, and the
            // assertions below expect the cache to show it.
            await teams.SaveAsync(first.UpdateName("Renamed"), CancellationToken.None);
            await refresh.StopAsync(CancellationToken.None);

            Assert.Equal("Renamed", cache.Get(first.TeamId).Name);
            // Member 1 was added with null as its second value, and Includes accepts user 1 with
            // an arbitrary device string.
            Assert.True(cache.Get(first.TeamId).Includes(1, "any device"));
        }

        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public async Task ServerSettingsHaveDefaultsUntilSettingsAreStored(string databaseType)
        {
            using var server = new TestServer(databaseType: databaseType);
            Assert.True(server.Start());
            var settingsService = server.Resolve<IServerSettingsService>();

            // Read before any save, so these values are the defaults: Monday as first day and
            // mailing disabled.
            var defaults = await settingsService.GetAsync(CancellationToken.None);
            await settingsService.SaveAsync(new ServerSettings { FirstDayOfWeek = DayOfWeek.Sunday, ShiftDayStart = 4 }, CancellationToken.None);
            var stored = await settingsService.GetAsync(CancellationToken.None);

            Assert.Equal(DayOfWeek.Monday, defaults.FirstDayOfWeek);
            Assert.False(defaults.MailingSettings.Enabled);
            Assert.Equal(DayOfWeek.Sunday, stored.FirstDayOfWeek);
            Assert.Equal(4, stored.ShiftDayStart);
        }

        /// <summary>
        /// Builds an unsaved timeline owned by user 1 whose publish key is the key prefixed with
        /// p-, for example p-t1.
        /// </summary>
        private static Timeline NewTimeline(string key) => new Timeline { TimelineKey = key, PublishKey = "p-" + key, Name = key, Schema = ChangeLogSchemas.Application, OwnerId = 1 };

        /// <summary>
        /// Turns name/value tuples into the key/value pairs EntityValues takes, keeping the order
        /// given.
        /// </summary>
        private static EntityValues Values(params (string Key, object Value)[] values) => new EntityValues(values.Select(v => new KeyValuePair<string, object>(v.Key, v.Value)));

        /// <summary>
        /// Polls up to 100 times at 50 ms intervals, about five seconds at most, then asserts once
        /// more so a timeout fails the test instead of returning quietly.
        /// </summary>
        private static async Task WaitUntil(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
                await Task.Delay(50);
            Assert.True(condition());
        }
    }
}
