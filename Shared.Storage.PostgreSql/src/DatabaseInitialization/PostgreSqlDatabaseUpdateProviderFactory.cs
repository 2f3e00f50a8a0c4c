/*
 * Creates one update provider for each connection info. Every provider it creates shares the
 * single PostgreSqlDatabaseProvider given at construction, so CloseConnectionPoolAsync on any of
 * them acts on that shared provider's pool.
 */
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.PostgreSql.DatabaseInitialization
{
    public class PostgreSqlDatabaseUpdateProviderFactory : ISqlDatabaseUpdaterProviderFactory
    {
        private readonly PostgreSqlDatabaseProvider _databaseProvider;

        public PostgreSqlDatabaseUpdateProviderFactory(PostgreSqlDatabaseProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
        }

        /// <summary>
        /// A new provider is built on every call, and each one opens its own non-pooled database.
        /// </summary>
        public virtual IDatabaseUpdaterProvider Create(SqlConnectionInfo connectionInfo)
        {
            return new PostgreSqlDatabaseUpdateProvider(_databaseProvider, connectionInfo);
        }
    }
}
