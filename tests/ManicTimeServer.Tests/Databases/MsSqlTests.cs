/*
 * Resolves the MS SQL providers from a server configured for MsSql, which is never started. It
 * then checks fragments of the T-SQL that the activity and entity report providers generate.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;
using Shared.Storage.MsSql;
using Shared.Storage.MsSql.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;
using Shared.Storage.Reporting.Sql;
using Xunit;

namespace ManicTimeServer.Tests.Databases
{
    /// <summary>
    /// No MS SQL Server runs here: these check that the settings choose it and what its T-SQL
    /// says where it differs from the other databases.
    /// </summary>
    public class MsSqlTests
    {
        [Fact]
        public void TheSettingsChooseMsSqlAndItsContainerResolvesTheStores()
        {
            // The server is never started, so the connection string is only needed for the
            // container to build the MS SQL services.
            using var server = new TestServer(s => s.Update("databases.Core.MsSql.connectionString", "Server=127.0.0.1,1;Database=mts;User Id=mts;Password=mts"), databaseType: "MsSql");

            Assert.IsType<MsSqlDatabaseProvider>(server.Resolve<ISqlDatabaseProvider>());
            Assert.IsType<MsSqlDatabase>(server.Resolve<DocumentDatabase>().Database);
            Assert.IsType<MsSqlActivityReportDatabaseProvider>(server.Resolve<ISqlActivityReportDatabaseProvider>());
            Assert.IsType<MsSqlEntityReportDatabaseProvider>(server.Resolve<ISqlEntityReportDatabaseProvider>());
        }

        [Fact]
        public void TheTSqlQuotesKeyLimitsAfterOrderingAndCountsDaysFromASunday()
        {
            var activity = new MsSqlActivityReportDatabaseProvider(null);
            // One Day grouping key with no time-range parameter pairs gives GetTopGroupsSql its
            // times argument in the smallest form.
            var times = new Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]>
            {
                [new TableHourQueryKey(ActivityReportTimeGrouping.Day, TableHourQueryKey.NoSign)] = new Tuple<DbQueryParameter, DbQueryParameter>[0]
            };

            Assert.Contains("[Key]", new MsSqlEntityReportDatabaseProvider("Ar_").GetGroupsSql(new[] { "GroupId0" }));
            Assert.Contains("[Key]", activity.GetCommonGroupListSql(new[] { 1 }));
            // The row limit appears as offset and fetch after the order by clause, and here it
            // fetches 5 rows.
            Assert.EndsWith("order by sum(TotalSeconds) desc offset 0 rows fetch next 5 rows only",
                activity.GetTopGroupsSql(new[] { 1 }, 4, 5, times, null, null, 0));
            // Activity rows of a report are deleted in batches of at most 1000 per statement.
            Assert.StartsWith("delete top (1000) from Ar_Activity where ReportId = @ReportId;", activity.CollectActivityGarbageSql());
            // Week start for Monday and a 4-hour shift, worked through. Hour is moved back 4
            // hours, and its day distance from the Sunday base is taken mod 7. A Sunday gives (0 +
            // 6) % 7 = 6, so it is moved back 6 days to Monday. A Monday gives (1 + 6) % 7 = 0 and
            // stays put.
            Assert.Equal("dateadd(day, -((datediff(day, '19000107', dateadd(hour, -4, Hour)) % 7 + 6) % 7), cast(cast(dateadd(hour, -4, Hour) as date) as datetime2))",
                activity.GetDateSql("Hour", GroupByTime.Week, DayOfWeek.Monday, 4));
        }
    }
}
