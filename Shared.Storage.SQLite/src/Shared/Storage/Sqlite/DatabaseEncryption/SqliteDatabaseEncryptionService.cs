using System;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Database;
using Oblatix.ManicTime.Shared.Logging;
using Microsoft.Data.Sqlite;
using Shared.Storage.DatabaseEncryption;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.DatabaseEncryption;
using Shared.Storage.SQLite.DocumentDb;
using Shared.Storage.SQLite.Reporting.ActivityReport;

namespace Shared.Storage.Sqlite.DatabaseEncryption
{
    public class SqliteDatabaseEncryptionService : ISQLiteDatabaseEncryptionService, IDatabaseEncryptionService
    {
        /// <summary>
        /// SQLite raises this code when the file cannot be read as a database, which is how a wrong
        /// key shows up.
        /// </summary>
        private const int SqliteNotADatabaseErrorCode = 26;

        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly SQLiteActivityReportDatabaseProvider _sqlActivityReportDatabaseProvider;
        private readonly SqLiteDocumentDatabaseConnectionInfoProvider _sqlDocumentDatabaseConnectionInfoProvider;
        private readonly ISQLiteConnectionStringFactory _sqLiteConnectionStringFactory;

        public SqliteDatabaseEncryptionService(
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            SQLiteActivityReportDatabaseProvider sqlActivityReportDatabaseProvider,
            SqLiteDocumentDatabaseConnectionInfoProvider sqlDocumentDatabaseConnectionInfoProvider, 
            Shared.Storage.SQLite.ISQLiteConnectionStringFactory sqLiteConnectionStringFactory)
        {
            _appSettingsSnapshot = appSettingsSnapshot;
            _sqlActivityReportDatabaseProvider = sqlActivityReportDatabaseProvider;
            _sqlDocumentDatabaseConnectionInfoProvider = sqlDocumentDatabaseConnectionInfoProvider;
            _sqLiteConnectionStringFactory = sqLiteConnectionStringFactory;
        }

        public async Task<bool> CheckPasswordAsync(string password, CancellationToken cancellationToken)
        {
            var connectionInfo = _sqlDocumentDatabaseConnectionInfoProvider.ConnectionInfoWithPassword(password);
            var globalDbPath = new SqliteConnectionStringBuilder(connectionInfo.ConnectionString).DataSource;
            // A missing file has no password to check, so any password passes.
            if (!File.Exists(globalDbPath))
                return true;

            try
            {
                // checkPassword is true so that a query runs after the key is set; a wrong key is
                // only detected once the file is read.
                using (var connection = new SqliteConnection(connectionInfo.ConnectionString))
                    await connection.OpenAsync(connectionInfo.Password, true, cancellationToken).ConfigureAwait(false);
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == SqliteNotADatabaseErrorCode)
            {
                // The only case that yields false. Any other failure is logged and rethrown.
                return false;
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                throw;
            }

            return true;
        }

        public async Task EncryptAsync(string newPassword, bool encryptCoreDatabase, bool encryptReportsDatabase, CancellationToken cancellationToken)
        {
            try
            {
                // The core database goes first. If it throws, the reports database is not touched.
                if (encryptCoreDatabase)
                {
                    ApplicationLog.WriteInfo("Setting password for core database.");
                    await EncryptCoreDatabaseAsync(newPassword, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    ApplicationLog.WriteInfo("Setting password for core database skipped.");
                }

                if (encryptReportsDatabase)
                {
                    ApplicationLog.WriteInfo("Setting password for reports database.");
                    await EncryptReportsDatabaseAsync(newPassword, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    ApplicationLog.WriteInfo("Setting password for reports database skipped.");
                }
            }
            catch (Exception ex)
            {
                // Logs and rethrows. A core change that already succeeded stays in effect even if
                // the reports step fails.
                ApplicationLog.WriteError(ex);
                throw;
            }
        }

        private async Task EncryptCoreDatabaseAsync(string newPassword, CancellationToken cancellationToken)
        {
            await EncryptDatabaseAsync(newPassword, _sqlDocumentDatabaseConnectionInfoProvider.ConnectionInfo, cancellationToken).ConfigureAwait(false);
        }

        private async Task EncryptReportsDatabaseAsync(string newPassword, CancellationToken cancellationToken)
        {
            await EncryptDatabaseAsync(newPassword, _sqlActivityReportDatabaseProvider.ConnectionInfo, cancellationToken).ConfigureAwait(false);
        }

        private async Task EncryptDatabaseAsync(string newPassword, SqlConnectionInfo connectionInfo, CancellationToken cancellationToken)
        {
            await SetPasswordAsync(connectionInfo, _appSettingsSnapshot.TempDir(), newPassword, cancellationToken).ConfigureAwait(false);
        }

        private async Task SetPasswordAsync(SqlConnectionInfo connectionInfo, string tempDir, string newPassword, CancellationToken cancellationToken)
        {
            var builder = new SqliteConnectionStringBuilder(connectionInfo.ConnectionString);
            var databasePath = builder.DataSource;
            var oldPassword = connectionInfo.Password;

            // Empty and null both mean no password, so both are folded to null before comparing.
            // For example, an old "" and a new null count as equal and nothing changes.
            oldPassword = oldPassword == "" ? null : oldPassword;
            newPassword = newPassword == "" ? null : newPassword;
            using (var connection = new SqliteConnection(connectionInfo.ConnectionString))
            {
                // Opens with the current password and checks it, so a wrong current password
                // throws before anything is changed.
                await connection.OpenAsync(connectionInfo.Password, true, cancellationToken).ConfigureAwait(false);

                if (oldPassword == newPassword)
                    return;

                var quotedNewPassword = await connection.QuoteAsync(newPassword ?? string.Empty, cancellationToken).ConfigureAwait(false);

                // rekey only replaces an existing key, so adding or removing encryption is done by
                // exporting into a new file.
                if (oldPassword == null || newPassword == null)
                {
                    //from no password to password
                    //and from password to no password
                    var tempDbPath = PathGenerator.GetNextFreeFilePath(Path.Combine(tempDir, Path.GetFileName(databasePath)), ".pwdtemp");
                    try
                    {
                        // The empty target is created with the new password first, so ATTACH opens
                        // it with the same key.
                        await CreateEmptyDatabaseAsync(tempDbPath, newPassword, cancellationToken).ConfigureAwait(false);
                        // Single quotes in the path are doubled to keep the path inside the SQL
                        // string literal.
                        await connection.ExecuteNonQueryAsync($"attach database '{tempDbPath.Replace("'", "''")}' AS tempx key {quotedNewPassword}", null, cancellationToken).ConfigureAwait(false);
                        // Copies the schema and data of the open database into tempx, which is
                        // written with tempx's key.
                        await connection.ExecuteNonQueryAsync("select sqlcipher_export('tempx')", null, cancellationToken).ConfigureAwait(false);
                        await connection.ExecuteNonQueryAsync("detach database tempx", null, cancellationToken).ConfigureAwait(false);
                        // The connection must be closed before the file under it is replaced.
                        connection.Close();
                        ReplaceFile(databasePath, tempDbPath, tempDir);
                    }
                    finally
                    {
                        // After a successful ReplaceFile the temp file has moved away. After a
                        // failure, this removes the partial copy.
                        if (File.Exists(tempDbPath))
                            File.Delete(tempDbPath);
                    }

                    return;
                }

                // Both passwords are set and they differ, so the file is re-encrypted in place
                // with the new key.
                await connection.ExecuteNonQueryAsync($"PRAGMA rekey = {quotedNewPassword}", null, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task<string> CreateEmptyDatabaseAsync(string path, string password, CancellationToken cancellationToken)
        {
            // The export must target a new, empty file, so an existing path is refused.
            if (File.Exists(path))
                throw new InvalidOperationException($"File {path} already exists.");

            using (var connection = new SqliteConnection(_sqLiteConnectionStringFactory.CreateConnectionString(path, password, createIfNotExists: true)))
            {
                // With createIfNotExists true, opening creates the file, and the key, if any, is
                // applied to it.
                await connection.OpenAsync(password, true, cancellationToken).ConfigureAwait(false);
            }

            return path;
        }

        private void ReplaceFile(string path, string replaceWithPath, string tempDir)
        {
            // The original is moved aside rather than deleted, so it can be restored if moving the
            // replacement in fails.
            var originalTempPath = PathGenerator.GetNextFreeFilePath(Path.Combine(tempDir, Path.GetFileName(path)), ".replacetemp");
            File.Move(path, originalTempPath);
            try
            {
                File.Move(replaceWithPath, path);
            }
            catch
            {
                // Restores the original before rethrowing.
                File.Move(originalTempPath, path);
                throw;
            }

            // The old file is deleted only once the new file is in place.
            File.Delete(originalTempPath);
        }
    }
}
