using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases
{
    public static class DatabaseTransactionHelper
    {
        /// <summary>
        /// Opens the connection; one that does not open is disposed.
        /// </summary>
        public static async Task<DbConnection> OpenConnectionAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            try
            {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Opens a connection and begins a transaction on it. If beginning fails, the connection
        /// is released again.
        /// </summary>
        public static async Task<DbTransaction> StartTransactionAsync(
            Func<CancellationToken, Task<DbConnection>> openConnectionAsync,
            Action<DbConnection> releaseConnection,
            Func<DbConnection, DbTransaction> beginTransaction,
            CancellationToken cancellationToken)
        {
            var connection = await openConnectionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return beginTransaction(connection);
            }
            catch
            {
                releaseConnection(connection);
                throw;
            }
        }
    }
}
