/*
 * Connects the shared database-update workflow to a PostgreSQL database. The constructor gets a
 * database that does not use the connection pool and builds a key and a readable name from the
 * connection info. Connections and update transactions are opened synchronously by blocking on the
 * async calls. Version checks and upgrader selection are passed straight to SqlUpgradeHelper.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.PostgreSql.DatabaseInitialization
{
    public class PostgreSqlDatabaseUpdateProvider : IDatabaseUpdaterProvider
    {
        private readonly PostgreSqlDatabaseProvider _databaseProvider;
        private readonly PostgreSqlDatabase _database;

        public string DatabaseKey { get; }
        public string DatabaseName { get; }

        public PostgreSqlDatabaseUpdateProvider(PostgreSqlDatabaseProvider databaseProvider, SqlConnectionInfo connectionInfo)
        {
            _databaseProvider = databaseProvider;

            // Connections opened for updates do not use the pool. The pool is closed separately,
            // through CloseConnectionPoolAsync on the shared provider.
            _database = databaseProvider.GetNonConnectionPooledDatabase(connectionInfo);
            DatabaseKey = $"postgresql:{connectionInfo}";
            // The name is parsed from the raw connection string rather than taken from
            // connectionInfo's string form.
            DatabaseName = CreateDatabaseName(connectionInfo.ConnectionString);
        }

        public IDatabaseConnection OpenConnection()
        {
            // Result blocks the caller until the connection is open, and a failure surfaces
            // wrapped in an AggregateException.
            return _database.OpenConnectionAsync(CancellationToken.None).Result;
        }

        public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
        {
            return _databaseProvider.CloseConnectionPoolAsync(cancellationToken);
        }

        public IDatabaseQueryable StartUpdate()
        {
            // The returned queryable is the transaction itself, and CommitUpdate casts it back, so
            // pass CommitUpdate the same object.
            return _database.StartTransactionAsync(CancellationToken.None).Result;
        }

        public void CommitUpdate(IDatabaseQueryable queryable)
        {
            ((PostgreSqlDatabaseTransaction)queryable).Commit();
        }

        public bool DatabaseExists()
        {
            // Existence is probed by opening a connection and disposing it at once. If opening
            // fails the exception propagates, so true is returned only after a successful open.
            using (OpenConnection())
            {
            }

            return true;
        }

        public string CheckDatabaseForErrors()
        {
            return null;
        }

        public void CreateDatabase()
        {
            // No database is created here; the method relies on the probe in DatabaseExists.
            if (!DatabaseExists())
                throw new InvalidOperationException("Database needs to be created manually.");
        }

        public virtual IDatabaseUpdaterProvider CreateTemporaryDatabaseBackup()
        {
            // No copy is made and the same provider is returned, which is why
            // SwitchDatabaseWithTemporaryBackup has nothing to do.
            return this;
        }

        public virtual void SwitchDatabaseWithTemporaryBackup(IDatabaseUpdaterProvider backup)
        {
        }

        public DatabaseVersionCheckResult CheckDatabaseVersion(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters)
        {
            return SqlUpgradeHelper.CheckDatabaseVersion(latestVersionRow, lastUseRow, updaters);
        }

        public ISqlDatabaseVersionUpdater[] GetUpgraders(DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow, ISqlDatabaseVersionUpdater[] updaters)
        {
            return SqlUpgradeHelper.GetUpgraders(latestVersionRow, lastUseRow, updaters);
        }

        private string CreateDatabaseName(string connectionString)
        {
            try
            {
                var connectionStringBuilder = new NpgsqlConnectionStringBuilder(connectionString);
                // For example, Host=db1;Database=app gives "db1, app".
                return $"{connectionStringBuilder.Host}, {connectionStringBuilder.Database}";
            }
            catch
            {
                // Any parse exception gives a placeholder name instead of failing the constructor.
                return "(invalid connection string)";
            }
        }
    }
}
