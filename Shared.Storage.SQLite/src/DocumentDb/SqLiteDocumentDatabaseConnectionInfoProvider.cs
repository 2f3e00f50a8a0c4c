using Oblatix.ManicTime.Shared;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.SQLite.DocumentDb
{
	/// <summary>
	/// The connection of the core database from settings (databases.Core.SQLite).
	/// </summary>
	public class SqLiteDocumentDatabaseConnectionInfoProvider
	{
		public const string DatabaseName = "Core";

		private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
		private readonly ISQLiteConnectionStringFactory _connectionStringFactory;

		public SqLiteDocumentDatabaseConnectionInfoProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot, ISQLiteConnectionStringFactory connectionStringFactory)
		{
			_appSettingsSnapshot = appSettingsSnapshot;
			_connectionStringFactory = connectionStringFactory;
		}

		public SqlConnectionInfo ConnectionInfo => ConnectionInfoWithPassword(null);

		/// <summary>
		/// The same database opened with the given password instead of the one in settings.
		/// </summary>
		public SqlConnectionInfo ConnectionInfoWithPassword(string password)
		{
			return _appSettingsSnapshot.GetSQLiteConnectionString(_connectionStringFactory, DatabaseName, "SQLite", password: password);
		}
	}
}
