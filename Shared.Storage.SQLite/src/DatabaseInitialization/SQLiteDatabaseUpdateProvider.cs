/*
 * Wraps one SQLite database file for the update process. It opens connections and transactions on
 * a database object built from the connection info, and it checks, creates and swaps the file.
 * CreateTemporaryDatabaseBackup copies the file to a free path in the temp directory and returns a
 * second provider for that copy, built through the factory. The copy can then be changed and
 * passed to SwitchDatabaseWithTemporaryBackup, which moves it over the original. Version checks
 * are passed unchanged to SqlUpgradeHelper.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Database;
using Oblatix.ManicTime.Shared.Logging;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Databases;
using Shared.Storage.SQLite.Windows;

namespace Shared.Storage.SQLite.DatabaseInitialization
{
    public class SQLiteDatabaseUpdateProvider : IDatabaseUpdaterProvider
    {
        /// <summary>
        /// Builds the provider for the temporary copy, so the copy is set up the same way as this
        /// one.
        /// </summary>
        private readonly SQLiteDatabaseUpdateProviderFactory _providerFactory;
        private readonly TempFileHandler _tempFileHandler;
        private readonly ISQLiteDatabaseProvider _provider;
        private readonly SQLiteDatabaseProvider _databaseProvider;
        private readonly SQLiteDatabase _database;
        private readonly SqlConnectionInfo _connectionInfo;

        public string DatabaseKey { get; }
        public string DatabaseName { get; }
        public string DatabasePath { get; }

        public SQLiteDatabaseUpdateProvider(
            SQLiteDatabaseUpdateProviderFactory providerFactory,
            TempFileHandler tempFileHandler,
            ISQLiteDatabaseProvider provider, 
            SQLiteDatabaseProvider databaseProvider,
            SqlConnectionInfo connectionInfo)
        {
            _providerFactory = providerFactory;
            _tempFileHandler = tempFileHandler;
            _provider = provider;
            _databaseProvider = databaseProvider;
            _database = databaseProvider.GetNonConnectionPooledDatabase(connectionInfo);
            _connectionInfo = connectionInfo;
            // DatabaseName is set from this same string, so the name and the path are always
            // identical.
            DatabasePath = provider.GetDatabasePath(_connectionInfo.ConnectionString);
            // The key is built from the connection info's string form, so two providers for equal
            // connection info get the same key.
            DatabaseKey = $"sqlite:{connectionInfo}";
            DatabaseName = DatabasePath;
        }

        public IDatabaseConnection OpenConnection()
        {
            // Blocks on the async open. The caller owns the returned connection and must dispose
            // it.
            return _database.OpenConnectionAsync(CancellationToken.None).Result;
        }

        public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
        {
            return _databaseProvider.CloseConnectionPoolAsync(cancellationToken);
        }

        public IDatabaseQueryable StartUpdate()
        {
            // Blocks on the async start and returns the transaction itself as the queryable.
            // CommitUpdate relies on that type.
            return _database.StartTransactionAsync(CancellationToken.None).Result;
        }

        /// <summary>
        /// Casts back to SQLiteDatabaseTransaction, so passing a queryable that StartUpdate did not
        /// create throws InvalidCastException.
        /// </summary>
        public void CommitUpdate(IDatabaseQueryable queryable)
        {
            ((SQLiteDatabaseTransaction) queryable).Commit();
        }

        public virtual bool DatabaseExists()
        {
            // Only tests that the file is present; the file is not opened.
            return File.Exists(DatabasePath);
        }

        /// <summary>
        /// SQLite's quick check of the file; null when it reports no problem.
        /// </summary>
        public string CheckDatabaseForErrors()
        {
            using (var connection = OpenConnection())
            {
                // quick_check returns either a single row "ok" or one row per problem. Joining the
                // rows with newlines means a healthy file yields exactly "ok".
                var result = string.Join(Environment.NewLine, connection.EnumerateValues("PRAGMA quick_check").Select(r => r[0].AsString()));
                return result == "ok" ? null : $"Database file '{DatabasePath}' has errors: {result}";
            }
        }

        public virtual void CreateDatabase()
        {
            // Never overwrites an existing file; an existing file is an error.
            if (DatabaseExists())
                throw new InvalidOperationException($"Database file '{DatabasePath}' already exists.");

            _provider.CreateDatabase(DatabasePath);
            ApplicationLog.WriteInfo($"Database file '{DatabasePath}' created.");
        }

        public virtual IDatabaseUpdaterProvider CreateTemporaryDatabaseBackup()
        {
            ConsoleWriter.Info("Creating database backup ...");
            // Maps the database path into the temp file handler's location and picks a free name
            // with the .Upgrade marker, so a leftover copy from an earlier run is not overwritten.
            var dbTempPath = PathGenerator.GetNextFreeFilePath(_tempFileHandler.GetFullPath(DatabasePath), ".Upgrade");
            // File.Copy does not create missing directories, so the directory must exist first.
            _tempFileHandler.EnsureTempDirectoryExists();
            File.Copy(DatabasePath, dbTempPath);

            // Only the data source changes to the copy's path; the password and other connection
            // settings carry over.
            return _providerFactory.Create(_provider.GetConnectionInfoWithNewPath(_connectionInfo, dbTempPath));
        }

        public virtual void SwitchDatabaseWithTemporaryBackup(IDatabaseUpdaterProvider backup)
        {
            // The backup must be a SQLiteDatabaseUpdateProvider; its file is the one moved into
            // place.
            var backupPath = ((SQLiteDatabaseUpdateProvider) backup).DatabasePath;
            var oldDbTempPath = PathGenerator.GetNextFreeFilePath(_tempFileHandler.GetFullPath(backupPath), ".Backup");
            // The current file is moved aside rather than deleted, so it can be put back if the
            // next move fails.
            File.Move(DatabasePath, oldDbTempPath);

            try
            {
                File.Move(backupPath, DatabasePath);
            }
            catch(Exception ex)
            {
                ApplicationLog.WriteError(ex);
                // Puts the original file back before rethrowing, so a failed swap leaves the
                // database where it was.
                File.Move(oldDbTempPath, DatabasePath);
                throw;
            }
        }

        public DatabaseVersionCheckResult CheckDatabaseVersion(
            DatabaseVersionRow latestVersionRow, 
            DatabaseLastUseRow lastUseRow,
            ISqlDatabaseVersionUpdater[] updaters)
        {
            // Version decisions are passed unchanged to SqlUpgradeHelper.
            return SqlUpgradeHelper.CheckDatabaseVersion(latestVersionRow, lastUseRow, updaters);
        }

        public ISqlDatabaseVersionUpdater[] GetUpgraders(
            DatabaseVersionRow latestVersionRow, 
            DatabaseLastUseRow lastUseRow,
            ISqlDatabaseVersionUpdater[] updaters)
        {
            return SqlUpgradeHelper.GetUpgraders(latestVersionRow, lastUseRow, updaters);
        }
    }
}
