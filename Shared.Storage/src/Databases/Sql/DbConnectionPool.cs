/*
 * Limits the connections in use with a semaphore of maxSize permits. GetConnectionAsync takes a
 * permit and then either reuses an idle connection or creates and opens a new one.
 * ReleaseConnection returns the permit and either keeps the connection idle or disposes it, so
 * each connection handed out must be released exactly once to keep the count right. After Dispose
 * no connections are handed out, and released ones are disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases.Sql
{
    /// <summary>
    /// Hands out opened connections, at most maxSize at a time; a caller waits for a free one up
    /// to the timeout. Released connections are kept open for reuse, up to minSize when idle
    /// connections pile up. Closing disposes them all.
    /// </summary>
    public class DbConnectionPool : IDisposable
    {
        private readonly Func<DbConnection> _createConnection;
        private readonly Func<DbConnection, CancellationToken, Task<DbConnection>> _openConnectionAsync;
        private readonly int _minSize;
        private readonly TimeSpan _timeout;
        /// <summary>
        /// One permit per connection that may be out at the same time.
        /// </summary>
        private readonly SemaphoreSlim _available;
        private readonly ConcurrentBag<DbConnection> _idle = new ConcurrentBag<DbConnection>();
        /// <summary>
        /// Marked volatile so a Dispose on another thread is seen by later calls without a lock.
        /// </summary>
        private volatile bool _closed;

        public DbConnectionPool(Func<DbConnection> createConnection, Func<DbConnection, CancellationToken, Task<DbConnection>> openConnectionAsync, int minSize, int maxSize, TimeSpan timeout, string name)
        {
            _createConnection = createConnection;
            _openConnectionAsync = openConnectionAsync;
            _minSize = minSize;
            _timeout = timeout;
            _available = new SemaphoreSlim(maxSize, maxSize);
            Name = name;
        }

        public string Name { get; }

        public async Task<DbConnection> GetConnectionAsync(CancellationToken cancellationToken)
        {
            if (_closed)
                throw new ObjectDisposedException(Name);
            // A cancelled wait throws before any permit is taken, so nothing needs giving back; a
            // timed-out wait throws TimeoutException.
            if (!await _available.WaitAsync(_timeout, cancellationToken).ConfigureAwait(false))
                throw new TimeoutException($"No free connection in pool '{Name}'.");
            try
            {
                // An idle connection is handed out as is, without being reopened.
                if (_idle.TryTake(out var connection))
                    return connection;
                connection = _createConnection();
                try
                {
                    return await _openConnectionAsync(connection, cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // A connection that fails to open is disposed, and the outer catch gives its
                    // permit back.
                    connection.Dispose();
                    throw;
                }
            }
            catch
            {
                _available.Release();
                throw;
            }
        }

        public void ReleaseConnection(DbConnection connection)
        {
            // Example: minSize 5 keeps at most 10 idle connections, and minSize 0 keeps 2. A
            // closed pool, or a connection that is no longer Open, disposes the connection
            // instead.
            if (_closed || _idle.Count >= Math.Max(_minSize, 1) * 2 || connection.State != System.Data.ConnectionState.Open)
                connection.Dispose();
            else
                _idle.Add(connection);
            // The permit is returned in every case.
            _available.Release();
        }

        public void Dispose()
        {
            // Set first, so connections released during or after the drain are disposed rather
            // than pooled.
            _closed = true;
            while (_idle.TryTake(out var connection))
            {
                connection.Dispose();
            }
        }
    }
}
