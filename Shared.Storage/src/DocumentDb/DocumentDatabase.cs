using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.DocumentDb
{
    /// <summary>
    /// The core database: the SQL database of one connection with the document store kept in it.
    /// </summary>
    public class DocumentDatabase
    {
        public DocumentDatabase(ISqlDatabaseProvider databaseProvider, SqlDocumentDatabase documentDatabase, SqlConnectionInfo connectionInfo)
        {
            Database = databaseProvider.GetDatabase(connectionInfo);
            Documents = documentDatabase;
            ConnectionInfo = connectionInfo;
        }

        public ISqlDatabase Database { get; }

        public SqlDocumentDatabase Documents { get; }

        public SqlConnectionInfo ConnectionInfo { get; }
    }
}
