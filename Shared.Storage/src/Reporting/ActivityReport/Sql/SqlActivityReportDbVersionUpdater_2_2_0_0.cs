using System;
using System.Threading;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    /// <remarks>
    /// <list type="bullet">
    ///     <item>Added helper index on `Ar_GroupList.ListHour` column.</item>
    /// </list>
    /// </remarks>
    public class SqlActivityReportDbVersionUpdater_2_2_0_0 : ISqlDatabaseVersionUpdater
    {
        /// <summary>
        /// Set by a derived class and run as is, with no null or empty check.
        /// </summary>
        protected string UpgradeScript { get; set; }

        public DatabaseVersionRow Upgrade(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName, DatabaseVersionRow latestVersionRow, SetDatabaseVersion setDatabaseVersion)
        {
            queryable.ExecuteScriptAsync(UpgradeScript, CancellationToken.None).Wait();
            Patch(queryable, databaseName);
            // The version is set only after the script and patch complete, so a failed script
            // leaves the old version.
            return setDatabaseVersion(queryable, databaseName, Version);
        }

        /// <summary>
        /// No data needs patching for this version.
        /// </summary>
        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
        }

        public Version Version { get; } = new Version(2, 2, 0, 0);

        public bool ContainsPatch { get; } = true;
    }
}
