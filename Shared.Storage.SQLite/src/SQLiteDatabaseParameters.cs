/*
 * Holds an SQLite connection string and a flag for whether to use a connection pool; both are
 * fixed at construction.
 */
namespace Shared.Storage.SQLite
{
	public class SQLiteDatabaseParameters
	{
		public string ConnectionString { get; }

		public bool UseConnectionPool { get; }

		public SQLiteDatabaseParameters(string connectionString, bool useConnectionPool)
		{
			ConnectionString = connectionString;
			UseConnectionPool = useConnectionPool;
		}
	}
}
