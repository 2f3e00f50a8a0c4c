/*
 * Implements ISQLiteDatabaseProvider with Microsoft.Data.Sqlite. File data sources are made
 * absolute through the app settings snapshot, and connections it creates have pooling turned off.
 * Opening uses the keyed-open extension without a password check. SQLite constraint and read-only
 * errors are mapped to the storage layer's exception types.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Microsoft.Data.Sqlite;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.SQLite;

namespace Shared.Storage.Sqlite
{
    public class SqliteDatabaseProvider : ISQLiteDatabaseProvider
    {
        /// <summary>
        /// SQLite result codes matched in GetExceptionType.
        /// </summary>
        private const int SqliteConstraintErrorCode = 19;
        private const int SqliteReadOnlyErrorCode = 8;

        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;

        public SqliteDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            _appSettingsSnapshot = appSettingsSnapshot;
        }

        public string GetDatabasePath(string connectionString)
        {
            var builder = new SqliteConnectionStringBuilder(connectionString);
            // The data source is passed through GetAbsoluteDataPath, matching what
            // CreateConnection does, so paths compare consistently.
            return _appSettingsSnapshot.GetAbsoluteDataPath(builder.DataSource);
        }

        public SqlConnectionInfo GetConnectionInfoWithNewPath(SqlConnectionInfo connectionInfo, string newPath)
        {
            // Only the data source changes; the other settings and the password carry over.
            var builder = new SqliteConnectionStringBuilder(connectionInfo.ConnectionString) { DataSource = _appSettingsSnapshot.GetAbsoluteDataPath(newPath) };
            return new SqlConnectionInfo(builder.ConnectionString, connectionInfo.Password);
        }

        public void CreateDatabase(string databasePath)
        {
            var builder = new SqliteConnectionStringBuilder();
            builder.DataSource = _appSettingsSnapshot.GetAbsoluteDataPath(databasePath);
            builder.Pooling = false;

            using (var connection = new SqliteConnection(builder.ConnectionString))
            {
                // The default mode creates a missing file when opening, and the connection is
                // closed right away.
                connection.Open();
            }
        }

        public DbConnection CreateConnection(string connectionString)
        {
            // The program pools its own connections. Microsoft.Data.Sqlite's pool would keep handles
            // on files that an upgrade or a password change moves away.
            var builder = new SqliteConnectionStringBuilder(connectionString) { Pooling = false };

            // An in-memory data source is a name, not a file, so it is left as is.
            if (builder.Mode != SqliteOpenMode.Memory)
            {
               builder.DataSource = _appSettingsSnapshot.GetAbsoluteDataPath(builder.DataSource); 
            }

            return new SqliteConnection(builder.ConnectionString);
        }

        public async Task<DbConnection> OpenAsync(DbConnection connection, string password, CancellationToken cancellationToken)
        {
            // With checkPassword false, a wrong key surfaces on the first real query, not here.
            await ((SqliteConnection)connection).OpenAsync(password, checkPassword: false, cancellationToken: cancellationToken).ConfigureAwait(false);
            return connection;
        }

        public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
        {
            if (ex is SqliteException sqlEx)
            {
                // A constraint failure is reported as DuplicateKey.
                if (sqlEx.SqliteErrorCode == SqliteConstraintErrorCode)
                    return SqlDatabaseExceptionType.DuplicateKey;
                if (sqlEx.SqliteErrorCode == SqliteReadOnlyErrorCode)
                    return SqlDatabaseExceptionType.DatabaseReadOnly;
            }

            // Any other exception, or any other SQLite code, returns null, meaning no mapping.
            return null;
        }
    }
}
