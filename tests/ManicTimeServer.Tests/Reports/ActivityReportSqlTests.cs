/*
 * Tests run once per database type and check the activity-report SQL layer directly. Exec seeds
 * the report tables with raw SQL inside one committed transaction. The checks cover three things:
 * query totals bucketed by a day that starts at 4:00, the 2.4 updater's rebuild of the per-hour
 * activity rows, and garbage collection of deleted reports. Results come back as strings through
 * the Rows helper from ActivityReportPipelineTests, which joins each row's columns with '|', as
 * the expected strings show.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ReportQueries;
using Shared.Storage.PostgreSql.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.SQLite.Reporting.ActivityReport;
using Xunit;
using static ManicTimeServer.Tests.Reports.ActivityReportPipelineTests;

namespace ManicTimeServer.Tests.Reports
{
    public class ActivityReportSqlTests
    {
        /// <summary>
        /// Shared prefix for inserts into Report; each test appends tuples in the column order (id,
        /// name, publish key, timeline key, timestamp, deleted flag).
        /// </summary>
        private const string Report = "insert into Report(ReportId, ReportName, TimelinePublishKey, TimelineKey, Timestamp, IsDeleted) values";

        /// <summary>
        /// Only the rows of common id 7 between Monday 03-04 and Tuesday 03-05 count. Monday 03:00
        /// (100) falls on Sunday and id 8's 50 is filtered out. That leaves 600 + 300 = 900 on
        /// Monday and 1200 on Tuesday, 2100 in all.
        /// </summary>
        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public async Task QueryTimesAddUpPerBucketOfTheShiftedDay(string databaseType)
        {
            using var server = new TestServer(databaseType: databaseType);
            Assert.True(server.Start());
            // With the day starting at 4:00, Tuesday 2:00 still belongs to Monday and Monday 3:00 to Sunday.
            Exec(server, $"{Report}(1, 'ActivityReport', 'p1', 't1', '1.1', 0);" +
                "insert into Ar_TagListByDay(ReportId, Hour, CommonId, TotalSeconds) values(1, '2024-03-04 03:00:00', 7, 100), (1, '2024-03-04 05:00:00', 7, 600), " +
                "(1, '2024-03-05 02:00:00', 7, 300), (1, '2024-03-05 10:00:00', 7, 1200), (1, '2024-03-05 10:00:00', 8, 50)");
            var database = server.Resolve<IActivityReportDatabase>();
            // Asks for publish key p1 and common id 7 over 03-04 to 03-05, with 4 as the day-start
            // hour; days optionally restricts the weekdays.
            Task<QueryTimeRow[]> Query(QueryTimeColumn column, DayOfWeek[] days = null) => database.GetQueryTimesAsync(new[] { "p1" }, new[] { 7 },
                new Date(new DateTime(2024, 3, 4)), new Date(new DateTime(2024, 3, 5)), null, days, 4, column, CancellationToken.None);
            // Sorts by date, then hour, and prints each row as date plus hour plus seconds, so a
            // missing date or hour prints as nothing, e.g. "03-04=900" or "1=600".
            string Totals(QueryTimeRow[] rows) => string.Join(" ", rows.OrderBy(r => r.Date).ThenBy(r => r.HourOfDay).Select(r => $"{r.Date:MM-dd}{r.HourOfDay}={r.TotalSeconds}"));

            Assert.Equal("03-04=900 03-05=1200", Totals(await Query(new QueryTimeColumn.Date(GroupByTime.Day, DayOfWeek.Monday, 4))));
            // With Sunday as the first day, the week holding 03-04 starts on 03-03, so all 2100
            // seconds land in that one bucket.
            Assert.Equal("03-03=2100", Totals(await Query(new QueryTimeColumn.Date(GroupByTime.Week, DayOfWeek.Sunday, 4))));
            Assert.Equal("03-04=2100", Totals(await Query(new QueryTimeColumn.Date(GroupByTime.Week, DayOfWeek.Monday, 4))));
            Assert.Equal("03-01=2100", Totals(await Query(new QueryTimeColumn.Date(GroupByTime.Month, DayOfWeek.Monday, 4))));
            // Hours are counted from the 4:00 day start: 05:00 gives 1, 10:00 gives 6 and 02:00
            // wraps to 22.
            Assert.Equal("1=600 6=1200 22=300", Totals(await Query(new QueryTimeColumn.HourOfDay(4))));
            // With no column there is one ungrouped row, and the Monday filter keeps only Monday's
            // 600 + 300.
            Assert.Equal("=900", Totals(await Query(null, new[] { DayOfWeek.Monday })));
        }

        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public void TheHourRebuildOfVersion2_4GivesEveryHourOfEachActivityOnce(string databaseType)
        {
            using var server = new TestServer(databaseType: databaseType);
            Assert.True(server.Start());
            var day = new DateTime(2024, 3, 4);
            // Fractional hours give starts and ends inside an hour, on the hour and spanning
            // several hours, plus a zero-length activity at 12:00, all on 2024-03-04.
            var activities = new[] { (10.67, 11.0), (10.67, 12.0), (10.0, 11.5), (10.0, 13.0), (10.67, 13.25), (9.5, 15.0), (12.0, 12.0) }
                .Select((a, i) => (Id: i + 1, Start: day.AddHours(a.Item1), End: day.AddHours(a.Item2))).ToArray();
            // Local and UTC times are written equal, so the rebuilt hours do not depend on which
            // of the two the updater reads.
            Exec(server, "insert into Ar_Timeline(ReportId) values(1);" + string.Concat(activities.Select(a =>
                $"insert into Ar_Activity(ReportId, ActivityId, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime) values(1, {a.Id}, '{a.Start:yyyy-MM-dd HH:mm:ss}', '{a.Start:yyyy-MM-dd HH:mm:ss}', '{a.End:yyyy-MM-dd HH:mm:ss}', '{a.End:yyyy-MM-dd HH:mm:ss}');")));
            // Any type other than "SQLite" gets the PostgreSQL updater.
            SqlActivityReportDbVersionUpdater_2_4_0_0 updater = databaseType == "SQLite" ? new SQLiteActivityReportDbVersionUpdater_2_4_0_0() : new PostgreSqlActivityReportDbVersionUpdater_2_4_0_0();
            // No SQL is passed, so the transaction runs only the patch and then commits.
            Exec(server, null, t => updater.Patch(t, "ActivityReport"));

            // The expected rows are built with the same StartHour/EndHour helpers: one "id|hour"
            // entry for every hour from the start's hour through the end's hour.
            var expected = activities.SelectMany(a => a.Start.StartHour().Through(a.End.EndHour()).Select(h => $"{a.Id}|{h.StartDateTime:yyyy-MM-dd HH:mm:ss}"));
            // Both sides are sorted because row order from the database is not fixed; comparing
            // whole sequences also catches a duplicated or missing hour.
            Assert.Equal(expected.OrderBy(r => r), Rows(server, "select ActivityId, Hour from Ar_ActivityByHour").OrderBy(r => r));
        }

        /// <summary>
        /// Report 1 is marked deleted and report 2 is kept. Each owns one row in every per-report
        /// table. Common group 3 and common group list 5 are referenced only from report 1; 4 and 6
        /// are referenced only from report 2.
        /// </summary>
        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public async Task GarbageCollectionRemovesADeletedReportsRowsAndUnusedCommonGroups(string databaseType)
        {
            using var server = new TestServer(databaseType: databaseType);
            Assert.True(server.Start());
            Exec(server, $"{Report}(1, 'ActivityReport', 'gone', 't1', '1.1', 1), (2, 'ActivityReport', 'kept', 't2', '1.1', 0);" +
                "with recursive n(i) as (select 1 union all select i + 1 from n where i < 1500) " +
                "insert into Ar_ActivityByHour(ReportId, Hour, ActivityId) select r, @Hour, i from n, (select 1 r union all select 2) reports;" +
                "insert into Ar_Activity(ReportId, ActivityId, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime) values(1, 1, @Hour, @Hour, @Hour, @Hour), (2, 1, @Hour, @Hour, @Hour, @Hour);" +
                "insert into Ar_TagListByYear(ReportId, Hour, DayOfWeek, CommonId, TotalSeconds) values(1, '2024-01-01 10:00:00', 1, 5, 60), (2, '2024-01-01 10:00:00', 1, 6, 60);" +
                "insert into Ar_Timeline(ReportId) values(1), (2);" +
                "insert into Ar_Group(ReportId, GroupId, ReportGroupType, CommonId) values(1, 1, 1, 3), (2, 1, 1, 4);" +
                "insert into Ar_CommonGroup(CommonId, ReportGroupType, KeyHash) values(3, 1, 'A'), (4, 1, 'B');" +
                "insert into Ar_CommonGroupList(CommonId, ReportGroupType, KeyHash) values(5, 4, 'A'), (6, 4, 'B')", null, DbQueryParameter.Create("Hour", new DateTime(2024, 3, 4, 10, 0, 0)));

            // Runs the collection once, then reads back what is left in every table.
            await server.Resolve<ActivityReportGenerator>().CollectGarbageAsync(CancellationToken.None);

            Assert.Equal(new[] { "2" }, Rows(server, "select ReportId from Report"));
            // Expected: only report 2's 1500 hour rows and its single row in each other table
            // remain. The minimums 4 and 6 show that common ids 3 and 5, no longer referenced,
            // were removed.
            Assert.Equal(new[] { "2|1500|1|1|1|1|4|6" }, Rows(server, "select (select min(ReportId) from Ar_ActivityByHour), (select count(*) from Ar_ActivityByHour), " +
                "(select count(*) from Ar_Activity), (select count(*) from Ar_TagListByYear), (select count(*) from Ar_Timeline), (select count(*) from Ar_Group), " +
                "(select min(CommonId) from Ar_CommonGroup), (select min(CommonId) from Ar_CommonGroupList)"));
        }

        /// <summary>
        /// Opens the activity-report database through the SQL provider and blocks on each async
        /// call, so seeding finishes before the test goes on.
        /// </summary>
        private static void Exec(TestServer server, string sql, Action<Shared.Storage.Databases.IDatabaseTransaction> action = null, params DbQueryParameter[] parameters)
        {
            var database = server.Resolve<ISqlDatabaseProvider>().GetDatabase(server.Resolve<ISqlActivityReportDatabaseProvider>().ConnectionInfo);
            using var transaction = database.StartTransactionAsync(CancellationToken.None).GetAwaiter().GetResult();
            // A null sql lets a caller run only the action, as the updater test does.
            if (sql != null)
                transaction.ExecuteNonQueryAsync(sql, parameters, CancellationToken.None).GetAwaiter().GetResult();
            // The action runs after the SQL in the same transaction, so it sees the seeded rows.
            action?.Invoke(transaction);
            // Commit is the last step, so an exception from the SQL or the action leaves the
            // transaction uncommitted when it is disposed.
            transaction.Commit();
        }
    }
}
