/*
 * Builds SqlConnectionInfo for an SQLite database from app settings. A connection string
 * configured for the database name and type is used unchanged. Otherwise the file name and
 * password are read from that database's settings, the file name falls back to the default, and
 * the factory builds a connection string for that file inside the data directory.
 */
using System.IO;
using Oblatix.ManicTime.Shared;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.SQLite;

namespace Shared.Storage.Databases.Sql
{
	public static class SQLiteGlobalAppSettingsSnapshotExtensions
	{
		public static SqlConnectionInfo GetSQLiteConnectionString(this IGlobalAppSettingsSnapshot appSettingsSnapshot, ISQLiteConnectionStringFactory connectionStringFactory, string databaseName, string databaseType, string defaultDatabaseFileName = "ManicTimeCore.db", string password = null)
		{
			var connectionString = appSettingsSnapshot.GetConnectionString(databaseName, databaseType);
			if (connectionString == null)
			{
				// A password passed in wins over the "password" setting. When a configured
				// connection string exists, only the passed password, possibly null, goes into the
				// result.
				password = password ?? appSettingsSnapshot.GetDatabaseSetting(databaseName, databaseType, "password");
				var databaseFileName = appSettingsSnapshot.GetDatabaseSetting(databaseName, databaseType, "name") ?? defaultDatabaseFileName;
				// For example, with no "name" setting the database file is DataDir() combined with
				// ManicTimeCore.db.
				connectionString = connectionStringFactory.CreateConnectionString(Path.Combine(appSettingsSnapshot.DataDir(), databaseFileName), password, false);
			}
			return new SqlConnectionInfo(connectionString, password);
		}
	}
}
