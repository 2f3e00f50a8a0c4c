/*
 * Opens PostgreSQL connections and transactions for the shared SQL layer from one connection
 * string. Both paths go through OpenAsync, which creates a fresh Npgsql connection and opens it
 * via DatabaseTransactionHelper. The returned wrapper disposes the connection when it is itself
 * disposed. The explicit interface members only upcast the concrete results.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.PostgreSql
{
    /// <summary>
    /// Each connection and transaction opens its own Npgsql connection; PostgreSQL itself keeps
    /// concurrent transactions apart, so none is held back.
    /// </summary>
    public class PostgreSqlDatabase : ISqlDatabase
    {
        private readonly string _connectionString;

        public PostgreSqlDatabase(string connectionString)
        {
            _connectionString = connectionString;
        }

        async Task<IDatabaseConnection> ISqlDatabase.OpenConnectionAsync(CancellationToken cancellationToken) => await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        async Task<IDatabaseTransaction> ISqlDatabase.StartTransactionAsync(CancellationToken cancellationToken) => await StartTransactionAsync(cancellationToken).ConfigureAwait(false);

        /// <summary>
        /// Returns a completed task holding the empty disposable; timeout and cancellationToken are
        /// not used.
        /// </summary>
        public Task<IDisposable> LockForLongRunningQueryAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult((IDisposable)Disposable.Empty);

        public async Task<DatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken)
        {
            return new DatabaseConnection(await OpenAsync(cancellationToken).ConfigureAwait(false), c => c.Dispose());
        }

        public async Task<PostgreSqlDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken)
        {
            // The helper is given the opener, a callback that disposes the connection, and a
            // callback that begins the transaction on it.
            var transaction = await DatabaseTransactionHelper.StartTransactionAsync(OpenAsync, c => c.Dispose(), c => c.BeginTransaction(), cancellationToken).ConfigureAwait(false);
            return new PostgreSqlDatabaseTransaction(transaction);
        }

        private Task<DbConnection> OpenAsync(CancellationToken cancellationToken) => DatabaseTransactionHelper.OpenConnectionAsync(new NpgsqlConnection(_connectionString), cancellationToken);
    }
}
