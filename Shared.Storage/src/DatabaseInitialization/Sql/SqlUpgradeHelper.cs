using System;
using System.Linq;
using Shared.Storage.DatabaseVersioning;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    /// <summary>
    /// Version rules shared by the SQL databases. Updaters come in version order.
    /// </summary>
    public static class SqlUpgradeHelper
    {
        /// <summary>
        /// A database newer than the last updater is incompatible; one that has upgraders to run
        /// needs an upgrade.
        /// </summary>
        public static DatabaseVersionCheckResult CheckDatabaseVersion(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters)
        {
            if (latestVersionRow != null && latestVersionRow.Version > updaters.Last().Version)
                return DatabaseVersionCheckResult.IncompatibleVersion;

            return GetUpgraders(latestVersionRow, lastUseRow, updaters).Any()
                ? DatabaseVersionCheckResult.UpgradeNeeded
                : DatabaseVersionCheckResult.UpgradeNotNeeded;
        }

        /// <summary>
        /// The updaters above the stored version, and the applied ones with a patch that the last
        /// user of the database did not know, because it ran an older version.
        /// </summary>
        public static ISqlDatabaseVersionUpdater[] GetUpgraders(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters)
        {
            if (latestVersionRow == null)
                return updaters;

            var lastUseVersion = Version.TryParse(lastUseRow?.Details?.DatabaseVersion, out var version) ? version : null;
            return updaters
                .Where(u => u.Version > latestVersionRow.Version || (u.ContainsPatch && lastUseVersion != null && lastUseVersion < u.Version))
                .ToArray();
        }
    }
}
