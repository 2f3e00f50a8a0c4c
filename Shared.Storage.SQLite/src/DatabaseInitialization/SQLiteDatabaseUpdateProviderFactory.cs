/*
 * Creates SQLiteDatabaseUpdateProvider instances for a given connection info and hands on the temp
 * file handler and both providers. It also passes itself to each provider, which lets that
 * provider build another provider for its temporary backup copy.
 */
using Oblatix.ManicTime.Common;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.SQLite.DatabaseInitialization
{
    public class SQLiteDatabaseUpdateProviderFactory : ISqlDatabaseUpdaterProviderFactory
    {
        private readonly TempFileHandler _tempFileHandler;
        private readonly ISQLiteDatabaseProvider _provider;
        private readonly SQLiteDatabaseProvider _databaseProvider;

        public SQLiteDatabaseUpdateProviderFactory(TempFileHandler tempFileHandler, ISQLiteDatabaseProvider provider, SQLiteDatabaseProvider databaseProvider)
        {
            _tempFileHandler = tempFileHandler;
            _provider = provider;
            _databaseProvider = databaseProvider;
        }

        public virtual IDatabaseUpdaterProvider Create(SqlConnectionInfo connectionInfo)
        {
            // Each call builds a new provider; nothing is cached.
            return new SQLiteDatabaseUpdateProvider(this, _tempFileHandler, _provider, _databaseProvider, connectionInfo);
        }
    }
}
