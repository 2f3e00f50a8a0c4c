using System;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public class SqlActivityReportDbVersionUpdater_2_4_0_0 : ISqlDatabaseVersionUpdater
    {
        protected string DeleteTableContentsScript { get; set; }
        protected string CreateGetInsertAllSingleHourActivitiesScript { get; set; }
        protected Func<int, string> CreateGetScript { get; set; }
        protected string UpgradeScript { get; set; }

        public Version Version { get; } = new Version(2, 4, 0, 0);

        public bool ContainsPatch { get; } = true;

        public DatabaseVersionRow Upgrade(
            IDatabaseQueryable queryable,
            DatabaseRegistryTable registryTable,
            string databaseName,
            DatabaseVersionRow latestVersionRow,
            SetDatabaseVersion setDatabaseVersion)
        {
            if (!(queryable is IDatabaseTransaction))
                throw new ArgumentException("Queryable must be transactional.");

            if (!string.IsNullOrEmpty(UpgradeScript))
                queryable.ExecuteScriptAsync(UpgradeScript, System.Threading.CancellationToken.None).Wait();

            Patch(queryable, databaseName);
            return setDatabaseVersion(queryable, databaseName, Version, null, null);
        }

        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
            // The cast relies on the transaction check in Upgrade; calling Patch directly with a
            // non-transactional queryable throws InvalidCastException.
            var transaction = (IDatabaseTransaction)queryable;

            transaction.ExecuteNonQueryAsync(DeleteTableContentsScript, System.Threading.CancellationToken.None).Wait();

            const int rowLimit = 1000;

            // Report ids are taken from Ar_Timeline, and each one gets a single paging pass.
            var reportIds = queryable.EnumerateValues("select distinct ReportId from Ar_Timeline")
                .Select(row => row[0].AsInt32())
                .ToArray();

            // Same schema as ActivityReportTables.ActivityTimeTable with the prefix Ar_; the DbRow
            // values below follow its ReportId, Hour, ActivityId order.
            var table = DbTable.Create("Ar_ActivityByHour", DbColumn.Create<int>("ReportId"), DbColumn.Create<DateTime>("Hour"), DbColumn.Create<int>("ActivityId"));

            queryable.ExecuteNonQueryAsync(CreateGetInsertAllSingleHourActivitiesScript, System.Threading.CancellationToken.None).Wait();

            foreach (var reportId in reportIds)
            {
                // Paging uses the activity id: lastActivityId starts at 0 and is passed to the
                // script as LastActivityId on every page.
                var lastActivityId = 0;
                do
                {
                    // CreateGetScript receives the page size of 1000 and returns SQL whose columns
                    // are read as start hour, end hour and activity id, in that order.
                    var activities = queryable.EnumerateValues(CreateGetScript.Invoke(rowLimit),
                            new DbQueryParameter("ReportId", reportId, null),
                            new DbQueryParameter("LastActivityId", lastActivityId, null))
                            .Select(row => new { StartHour = row[0].AsDateTime(), EndHour = row[1].AsDateTime(), ActivityId = row[2].AsInt32() })
                            .ToArray();

                    DbRow[] rows = activities.SelectMany(
                        s =>
                        {
                            var allRows = SharedDateTimeHelper.StartHour(s.StartHour)
                                .Through(SharedDateTimeHelper.EndHour(s.EndHour)).Select(hour => DbRow.Create(reportId, hour.StartDateTime, s.ActivityId)).ToArray();

                            // If the expanded hour sequence has one or two entries, no row is
                            // kept; with three or more, every entry except the first is kept, so
                            // five hours yield four rows.
                            return allRows.Skip(allRows.Length == 2 ? 2 : 1);
                        }).ToArray();

                    // All rows for a page are inserted in one call before the next page is
                    // fetched.
                    transaction.InsertRowsAsync(table, rows, System.Threading.CancellationToken.None).Wait();

                    // A page shorter than 1000 resets the value to 0 and ends the loop; a report
                    // with exactly 1000 activities takes a second, empty page before it stops.
                    lastActivityId = activities.Length < rowLimit ? 0 : activities.Last().ActivityId;
                }
                while (lastActivityId > 0);
            }
        }

    }
}
