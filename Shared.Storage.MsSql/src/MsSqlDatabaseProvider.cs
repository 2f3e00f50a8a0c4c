/*
 * Hands out MsSqlDatabase objects, caching one per connection info. It also clears SqlClient's
 * pools on request and maps SqlException numbers to the shared exception types.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.MsSql
{
	/// <summary>
	/// MS SQL Server databases through System.Data.SqlClient, whose own pool keeps the
	/// connections.
	/// </summary>
	public class MsSqlDatabaseProvider : ISqlDatabaseProvider
	{
		private readonly ConcurrentDictionary<SqlConnectionInfo, MsSqlDatabase> _databases = new ConcurrentDictionary<SqlConnectionInfo, MsSqlDatabase>();

		public ISqlDatabase GetDatabase(SqlConnectionInfo connectionInfo)
		{
			// GetOrAdd can run the factory twice when two threads race on a new key, but only one
			// database is kept. Making the extra one is cheap, since the constructor opens
			// nothing.
			return _databases.GetOrAdd(connectionInfo, GetNonConnectionPooledDatabase);
		}

		/// <summary>
		/// Each call builds a new database that the cache never holds.
		/// </summary>
		public MsSqlDatabase GetNonConnectionPooledDatabase(SqlConnectionInfo connectionInfo)
		{
			return new MsSqlDatabase(connectionInfo.ConnectionString);
		}

		public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
		{
			SqlConnection.ClearAllPools();
			return Task.CompletedTask;
		}

		/// <summary>
		/// 2627 and 2601 are unique key violations, 3906 a write to a read-only database.
		/// </summary>
		public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
		{
			// Any exception that is not a SqlException gives null through the null-conditional.
			switch ((ex as SqlException)?.Number)
			{
				case 2627:
				case 2601:
					return SqlDatabaseExceptionType.DuplicateKey;
				case 3906:
					return SqlDatabaseExceptionType.DatabaseReadOnly;
				default:
					return null;
			}
		}

		public string GetServerInfoSql() => "select @@VERSION";
	}
}
