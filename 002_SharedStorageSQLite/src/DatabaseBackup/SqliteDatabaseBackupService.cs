using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Shared.Storage.DatabaseBackup;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.DatabaseBackup;
using Shared.Storage.SQLite.DocumentDb;

namespace Shared.Storage.Sqlite.DatabaseBackup
{
    public class SqliteDatabaseBackupService : ISQLiteDatabaseBackupService, IDatabaseBackupService
    {
        private readonly SqLiteDocumentDatabaseConnectionInfoProvider _connectionInfoProvider;
        private readonly ISQLiteConnectionStringFactory _sqliteConnectionStringFactory;

        public SqliteDatabaseBackupService(
            SqLiteDocumentDatabaseConnectionInfoProvider connectionInfoProvider,
            ISQLiteConnectionStringFactory sqliteConnectionStringFactory)
        {
            _connectionInfoProvider = connectionInfoProvider;
            _sqliteConnectionStringFactory = sqliteConnectionStringFactory;
        }

        /// <summary>
        /// Writes to tempPath first and moves it to backupPath only after the backup completes, so
        /// a failed run never leaves a partial file at the backup path.
        /// </summary>
        public async Task BackupAsync(string backupPath, string tempPath, bool overwriteOld, string password, CancellationToken cancellationToken)
        {
            if (File.Exists(backupPath))
            {
                if (!overwriteOld)
                    throw new IOException($"The file '{backupPath}' already exists.");

                // With overwriteOld set, the old backup is deleted before the new one exists, so a
                // failed run leaves no backup at all.
                File.Delete(backupPath);
            }

            using (var source = new SqliteConnection(_connectionInfoProvider.ConnectionInfo.ConnectionString))
            using(var destination = new SqliteConnection(_sqliteConnectionStringFactory.CreateConnectionString(tempPath,password, createIfNotExists: true)))
            {
                await source.OpenAsync(_connectionInfoProvider.ConnectionInfo.Password, false, cancellationToken).ConfigureAwait(false);
                // The destination gets its own password, so a backup can be encrypted differently
                // from the source.
                await destination.OpenAsync(password, false, cancellationToken: cancellationToken).ConfigureAwait(false);
                source.BackupDatabase(destination);
            }

            File.Move(tempPath, backupPath);
        }
    }
}
