/*
 * Caches one pool and one database per connection info, and builds both on first request through
 * the two factories, the database from its pool. Dispose removes the entries and disposes the
 * pools that were built. CloseConnectionPoolAsync does the same work synchronously.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.Databases.Sql
{
    /// <summary>
    /// One pool and one database object per connection, made when first asked for. Closing drops
    /// them all, so the next request builds fresh ones.
    /// </summary>
    public class SqlDatabaseProviderWithConnectionPool<TDatabase> : IDisposable
    {
        private readonly Func<SqlConnectionInfo, DbConnectionPool> _createConnectionPool;
        private readonly Func<DbConnectionPool, TDatabase> _createDatabase;
        private readonly ConcurrentDictionary<SqlConnectionInfo, Lazy<(DbConnectionPool Pool, TDatabase Database)>> _databases =
            new ConcurrentDictionary<SqlConnectionInfo, Lazy<(DbConnectionPool, TDatabase)>>();

        public SqlDatabaseProviderWithConnectionPool(Func<SqlConnectionInfo, DbConnectionPool> createConnectionPool, Func<DbConnectionPool, TDatabase> createDatabase)
        {
            _createConnectionPool = createConnectionPool;
            _createDatabase = createDatabase;
        }

        public TDatabase GetDatabase(SqlConnectionInfo connectionInfo)
        {
            // GetOrAdd may run its factory more than once in a race, but only the stored Lazy is
            // read, so each key builds its pool once. A factory that throws leaves that exception
            // cached for the key until Dispose removes the entry.
            return _databases.GetOrAdd(connectionInfo, ci => new Lazy<(DbConnectionPool, TDatabase)>(() =>
            {
                var pool = _createConnectionPool(ci);
                return (pool, _createDatabase(pool));
            })).Value.Database;
        }

        public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
        {
            Dispose();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            foreach (var key in _databases.Keys)
            {
                // Keys is a snapshot, so entries added meanwhile stay in place. A Lazy that was
                // never built is dropped without being built, and only the pool is disposed, not
                // the database object.
                if (_databases.TryRemove(key, out var database) && database.IsValueCreated)
                {
                    database.Value.Pool.Dispose();
                }
            }
        }
    }
}
