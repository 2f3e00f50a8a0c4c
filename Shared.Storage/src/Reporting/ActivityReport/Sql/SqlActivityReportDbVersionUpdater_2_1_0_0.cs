using System;
using System.Linq;
using Oblatix.ManicTime.Shared;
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
    public abstract class SqlActivityReportDbVersionUpdater_2_1_0_0 : ISqlDatabaseVersionUpdater
    {
        protected string UpgradeScript { get; set; }
        protected Func<int, string, string> CreateGetScript { get; set; }

        public DatabaseVersionRow Upgrade(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName, DatabaseVersionRow latestVersionRow, SetDatabaseVersion setDatabaseVersion)
        {
            // PatchTable casts the queryable to IDatabaseTransaction, so a plain queryable is
            // rejected here, before any script runs.
            if (!(queryable is IDatabaseTransaction))
                throw new ArgumentException("Queryable must be transactional.");

            queryable.ExecuteScriptAsync(UpgradeScript).Wait();
            Patch(queryable, databaseName);
            return setDatabaseVersion(queryable, databaseName, Version);
        }

        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
            PatchTable(queryable, "Ar_CommonGroup");
            PatchTable(queryable, "Ar_CommonGroupList");
        }

        private void PatchTable(IDatabaseQueryable queryable, string tableName)
        {
            var transaction = (IDatabaseTransaction)queryable;
            int lastCommonId = 0;
            const int batchSize = 1000;

            do
            {
                var rows = queryable
                    .EnumerateValues(CreateGetScript(batchSize, tableName), new DbQueryParameter("LastCommonId", lastCommonId))
                    .Select(row => new
                    {
                        CommonId = row[0].AsInt32(),
                        Key = row[1].AsString()
                    })
                    .ToArray();

                var queries = rows
                    .Select((b, i) => DbQuery.Create($"update {tableName} set UpperKey = @UpperKey{i} where CommonId = @CommonId{i}",
                        new DbQueryParameter($"UpperKey{i}", b.Key.ToUpperKey()),
                        new DbQueryParameter($"CommonId{i}", b.CommonId)));

                transaction.ExecuteNonQueryAsync(queries).Wait();

                // A short batch ends the loop. With 2500 rows the batches hold 1000, 1000 and 500,
                // and the loop stops after the third. With exactly 1000 rows, one more query
                // returns nothing and the loop stops.
                lastCommonId = rows.Length < batchSize ? 0 : rows.Last().CommonId;
            }
            while (lastCommonId > 0);
        }

        public Version Version { get; } = new Version(2, 1, 0, 0);

        public bool ContainsPatch { get; } = true;
    }
}
