using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseVersioning;

namespace Shared.Storage.DatabaseInitialization
{
    /// <summary>
    /// Schema work on one physical database: existence, creation, a temporary copy to upgrade and
    /// the swap of that copy for the live database.
    /// </summary>
    public interface IDatabaseUpdaterProvider
    {
        /// <summary>
        /// The same for every provider of one physical database.
        /// </summary>
        string DatabaseKey { get; }

        string DatabaseName { get; }

        IDatabaseConnection OpenConnection();

        Task CloseConnectionPoolAsync(CancellationToken cancellationToken);

        /// <summary>
        /// A transaction that CommitUpdate commits.
        /// </summary>
        IDatabaseQueryable StartUpdate();

        void CommitUpdate(IDatabaseQueryable queryable);

        bool DatabaseExists();

        /// <summary>
        /// A description of what is wrong with the database, or null when nothing is.
        /// </summary>
        string CheckDatabaseForErrors();

        void CreateDatabase();

        IDatabaseUpdaterProvider CreateTemporaryDatabaseBackup();

        void SwitchDatabaseWithTemporaryBackup(IDatabaseUpdaterProvider backup);

        DatabaseVersionCheckResult CheckDatabaseVersion(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters);

        ISqlDatabaseVersionUpdater[] GetUpgraders(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters);
    }
}
