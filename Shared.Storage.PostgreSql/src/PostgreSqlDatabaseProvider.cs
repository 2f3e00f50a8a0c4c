/*
 * Hands out one PostgreSqlDatabase per distinct connection info, maps Npgsql errors to the shared
 * exception types and clears Npgsql's pools on close.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.PostgreSql
{
    /// <summary>
    /// PostgreSQL databases through Npgsql, whose own pool keeps the connections.
    /// </summary>
    public class PostgreSqlDatabaseProvider : ISqlDatabaseProvider
    {
        /// <summary>
        /// Keyed by SqlConnectionInfo, so that type's equality decides whether two callers share an
        /// instance.
        /// </summary>
        private readonly ConcurrentDictionary<SqlConnectionInfo, PostgreSqlDatabase> _databases = new ConcurrentDictionary<SqlConnectionInfo, PostgreSqlDatabase>();

        public ISqlDatabase GetDatabase(SqlConnectionInfo connectionInfo)
        {
            // Under contention GetOrAdd may run the factory more than once but stores only one
            // result. The constructor only keeps the connection string.
            return _databases.GetOrAdd(connectionInfo, GetNonConnectionPooledDatabase);
        }

        public PostgreSqlDatabase GetNonConnectionPooledDatabase(SqlConnectionInfo connectionInfo)
        {
            return new PostgreSqlDatabase(connectionInfo.ConnectionString);
        }

        public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
        {
            NpgsqlConnection.ClearAllPools();
            return Task.CompletedTask;
        }

        public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
        {
            // Any exception that is not a PostgresException gives a null SqlState, which falls to
            // default and returns null.
            switch ((ex as PostgresException)?.SqlState)
            {
                case PostgresErrorCodes.UniqueViolation:
                    return SqlDatabaseExceptionType.DuplicateKey;
                case PostgresErrorCodes.ReadOnlySqlTransaction:
                    return SqlDatabaseExceptionType.DatabaseReadOnly;
                default:
                    return null;
            }
        }

        public string GetServerInfoSql() => "select version()";
    }
}
