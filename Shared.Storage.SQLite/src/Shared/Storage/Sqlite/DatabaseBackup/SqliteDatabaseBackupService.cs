using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.Database;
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
        /// a failed run never leaves a partial file at the backup path. With overwriteOld set, the
        /// move replaces the old backup, which a failed run leaves as it was.
        /// </summary>
        public async Task BackupAsync(string backupPath, string tempPath, bool overwriteOld, string password, CancellationToken cancellationToken)
        {
            if (File.Exists(backupPath) && !overwriteOld)
                throw new IOException($"The file '{backupPath}' already exists.");

            using (var source = new SqliteConnection(_connectionInfoProvider.ConnectionInfo.ConnectionString))
            using(var destination = new SqliteConnection(_sqliteConnectionStringFactory.CreateConnectionString(tempPath,password, createIfNotExists: true)))
            {
                await source.OpenAsync(_connectionInfoProvider.ConnectionInfo.Password, false, cancellationToken).ConfigureAwait(false);
                // The destination gets its own password, so a backup can be encrypted differently
                // from the source.
                await destination.OpenAsync(password, false, cancellationToken: cancellationToken).ConfigureAwait(false);
                // The backup API cannot encrypt a database that has no password: such a source is
                // exported into the encrypted destination instead.
                if (string.IsNullOrEmpty(_connectionInfoProvider.ConnectionInfo.Password) && !string.IsNullOrEmpty(password))
                {
                    destination.Close();
                    await source.ExecuteNonQueryAsync("attach database @Path as backup key @Password",
                        new[] { new KeyValuePair<string, object>("Path", tempPath), new KeyValuePair<string, object>("Password", password) }, cancellationToken).ConfigureAwait(false);
                    await source.ExecuteNonQueryAsync("select sqlcipher_export('backup')", null, cancellationToken).ConfigureAwait(false);
                    await source.ExecuteNonQueryAsync("detach database backup", null, cancellationToken).ConfigureAwait(false);
                }
                else
                    source.BackupDatabase(destination);
            }

            File.Move(tempPath, backupPath, overwriteOld);
        }
    }
}
