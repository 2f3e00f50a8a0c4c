using System;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.Databases.Sql
{
    public interface ISqlDatabaseProvider
    {
        ISqlDatabase GetDatabase(SqlConnectionInfo connectionInfo);

        /// <summary>
        /// Null for an exception that is none of the known kinds.
        /// </summary>
        SqlDatabaseExceptionType? GetExceptionType(Exception ex);

        string GetServerInfoSql();
    }
}
