using System;
using System.Data.Common;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// A connection that is handed back to its source on Dispose.
    /// </summary>
    public class DatabaseConnection : DatabaseQueryable, IDatabaseConnection
    {
        private Action<DbConnection> _releaseConnection;

        public DatabaseConnection(DbConnection connection, Action<DbConnection> releaseConnection)
            : base(connection, null)
        {
            _releaseConnection = releaseConnection;
        }

        public void Dispose()
        {
            System.Threading.Interlocked.Exchange(ref _releaseConnection, null)?.Invoke(Connection);
        }
    }
}
