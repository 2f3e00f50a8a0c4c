/*
 * Builds a new MsSqlDatabaseUpdateProvider for each connection info, all sharing the one database
 * provider given at construction; Create is virtual so a subclass can return a different updater.
 */
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.MsSql.DatabaseInitialization
{
	public class MsSqlDatabaseUpdateProviderFactory : ISqlDatabaseUpdaterProviderFactory
	{
		private readonly MsSqlDatabaseProvider _databaseProvider;

		public MsSqlDatabaseUpdateProviderFactory(MsSqlDatabaseProvider databaseProvider)
		{
			_databaseProvider = databaseProvider;
		}

		public virtual IDatabaseUpdaterProvider Create(SqlConnectionInfo connectionInfo)
		{
			return new MsSqlDatabaseUpdateProvider(_databaseProvider, connectionInfo);
		}
	}
}
