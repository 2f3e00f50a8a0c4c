/*
 * Declares the SQLite operations the storage layer needs. These cover resolving file paths from
 * connection strings, creating databases, creating and keyed-opening connections, and classifying
 * exceptions.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.SQLite
{
    public interface ISQLiteDatabaseProvider
    {
        string GetDatabasePath(string connectionString);
        SqlConnectionInfo GetConnectionInfoWithNewPath(SqlConnectionInfo connectionInfo, string newPath);
        void CreateDatabase(string databasePath);
        DbConnection CreateConnection(string connectionString);
        Task<DbConnection> OpenAsync(DbConnection connection, string password, CancellationToken cancellationToken);
        SqlDatabaseExceptionType? GetExceptionType(Exception ex);
    }
}
