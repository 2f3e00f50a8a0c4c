using System;
using System.Dynamic;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Newtonsoft.Json;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    /// <remarks>
    /// <list type="bullet">
    ///     <item>(No database structure change, only patching needed)</item>
    /// </list>
    /// </remarks>
    public class SqlActivityReportDbVersionUpdater_2_3_0_0 : ISqlDatabaseVersionUpdater
    {
        protected Func<int, string> CreateGetScript { get; set; }
        protected string UpgradeScript { get; set; }
        protected string PatchUpperKeyScript { get; set; }

        public DatabaseVersionRow Upgrade(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName, DatabaseVersionRow latestVersionRow, SetDatabaseVersion setDatabaseVersion)
        {
            if (!(queryable is IDatabaseTransaction))
                throw new ArgumentException("Queryable must be transactional.");

            if (!string.IsNullOrEmpty(UpgradeScript))
                queryable.ExecuteScriptAsync(UpgradeScript).Wait();

            Patch(queryable, databaseName);
            return setDatabaseVersion(queryable, databaseName, Version);
        }

        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
            PatchOther(queryable);
            PatchUpperKey(queryable);
        }

        private void PatchOther(IDatabaseQueryable queryable)
        {
            var transaction = (IDatabaseTransaction)queryable;
            const int batchSize = 1000;

            // do for each report partition, so that one query gets a full batch

            foreach (var reportId in queryable.EnumerateValues("select distinct ReportId from Ar_Group").Select(row => row[0].AsInt32()).ToArray())
            {
                var lastGroupId = 0;

                do
                {
                    var rows = queryable
                        .EnumerateValues(CreateGetScript(batchSize), new DbQueryParameter("ReportId", reportId), new DbQueryParameter("LastGroupId", lastGroupId))
                        .Select(row => new
                        {
                            ReportId = row[0].AsInt32(),
                            GroupId = row[1].AsInt32(),
                            Name = row[2].AsString(),
                            Other = JsonConvert.DeserializeObject<ExpandoObject>(row[3].AsString())
                        })
                        .ToArray();

                    var queries = rows
                        .Select((b, i) => DbQuery.Create($"update Ar_Group set Other = @Other{i} where ReportId=@ReportId{i} and GroupId=@GroupId{i}",
                            new DbQueryParameter($"ReportId{i}", b.ReportId),
                            new DbQueryParameter($"Other{i}", JsonConvert.SerializeObject(b.Other.AddOrUpdate("name", b.Name))),
                            new DbQueryParameter($"GroupId{i}", b.GroupId)));

                    transaction.ExecuteNonQueryAsync(queries).Wait();

                    // Paging is per report. A report with fewer than 1000 groups takes one query,
                    // and a full page carries its last GroupId into the next query.
                    lastGroupId = rows.Length < batchSize ? 0 : rows.Last().GroupId;
                }
                while (lastGroupId > 0);
            }
        }

        private void PatchUpperKey(IDatabaseQueryable queryable)
        {
            var transaction = (IDatabaseTransaction)queryable;
            // Runs the whole UpperKey patch as one statement, after PatchOther.
            transaction.ExecuteNonQueryAsync(PatchUpperKeyScript).Wait();
        }

        public Version Version { get; } = new Version(2, 3, 0, 0);

        public bool ContainsPatch { get; } = true;
    }
}
