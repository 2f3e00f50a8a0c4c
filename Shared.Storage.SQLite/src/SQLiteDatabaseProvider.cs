/*
 * Turns SqlConnectionInfo into SQLiteDatabase instances, normally through a per-connection-string
 * connection pool managed by SqlDatabaseProviderWithConnectionPool. Each pool gets one AsyncLock,
 * so every database built on that pool also shares its transaction serialization. Creating
 * connections, opening them with the password and classifying exceptions are delegated to the
 * platform ISQLiteDatabaseProvider. GetNonConnectionPooledDatabase bypasses both the pool and the
 * lock: it opens a fresh connection per request and disposes it on release.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Database;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.SQLite
{
	public class SQLiteDatabaseProvider: ISqlDatabaseProvider, IDisposable
	{
		private readonly ISQLiteDatabaseProvider _databaseProvider;
		private readonly SqlDatabaseProviderWithConnectionPool<SQLiteDatabase> _databaseProviderWithConnectionPool;
		private bool _isDisposed;

		/// <summary>
		/// Keyed by pool so that repeated CreateDatabaseFromConnectionPool calls for the same pool
		/// reuse a single lock. GetOrAdd stores only one lock per key even if two threads race.
		/// </summary>
		private readonly ConcurrentDictionary<DbConnectionPool, AsyncLock> _transactionLockByConnectionPool = new ConcurrentDictionary<DbConnectionPool, AsyncLock>();
		private readonly object _syncRoot = new object();

		public SQLiteDatabaseProvider(ISQLiteDatabaseProvider databaseProvider)
		{
			_databaseProvider = databaseProvider;
			_databaseProviderWithConnectionPool = new SqlDatabaseProviderWithConnectionPool<SQLiteDatabase>(CreateConnectionPoolFromConnectionString, CreateDatabaseFromConnectionPool);
		}

		ISqlDatabase ISqlDatabaseProvider.GetDatabase(SqlConnectionInfo connectionInfo) => _databaseProviderWithConnectionPool.GetDatabase(connectionInfo);
		public SqlDatabaseExceptionType? GetExceptionType(Exception ex) => _databaseProvider.GetExceptionType(ex);
		public string GetServerInfoSql() => "select 'SQLite ' || sqlite_version()";
		public SQLiteDatabase GetNonConnectionPooledDatabase(SqlConnectionInfo connectionInfo)
		{
			return new SQLiteDatabase(null, 
				ct => Task.Run(() =>
				{
					var dbConnection = _databaseProvider.CreateConnection(connectionInfo.ConnectionString);
					try
					{
						// The open is waited synchronously inside Task.Run and is given
						// CancellationToken.None. The caller's token only reaches Task.Run.
						_databaseProvider.OpenAsync(dbConnection, connectionInfo.Password, CancellationToken.None).Wait();
						return dbConnection;
					}
					catch
					{
						// A connection that fails to open is disposed before the exception
						// propagates, so it is not leaked.
						dbConnection.Dispose();
						throw;
					}
				}, ct), c => c.Dispose());
		}

		public Task CloseConnectionPoolAsync(CancellationToken cancellationToken) => _databaseProviderWithConnectionPool.CloseConnectionPoolAsync(cancellationToken);

		/// <summary>
		/// Guarded by _syncRoot, so concurrent or repeated calls dispose the pool wrapper at most
		/// once.
		/// </summary>
		public void Dispose()
		{
			lock (_syncRoot)
			{
				if (_isDisposed) return;
				_databaseProviderWithConnectionPool.Dispose();
				_isDisposed = true;
			}
		}

		private DbConnectionPool CreateConnectionPoolFromConnectionString(SqlConnectionInfo connectionInfo)
		{
			// The pool name is "SQLite:" followed by the database file name without its extension.
			// For example, a path ending in ManicTimeCore.db gives "SQLite:ManicTimeCore".
			return new DbConnectionPool(() => _databaseProvider.CreateConnection(connectionInfo.ConnectionString),
				(c, ct) => _databaseProvider.OpenAsync(c, connectionInfo.Password, ct),
				1, 10, TimeSpan.FromMinutes(1), $"SQLite:{Path.GetFileNameWithoutExtension(_databaseProvider.GetDatabasePath(connectionInfo.ConnectionString))}");
		}

		private SQLiteDatabase CreateDatabaseFromConnectionPool(DbConnectionPool connectionPool)
		{
			return new SQLiteDatabase(_transactionLockByConnectionPool.GetOrAdd(connectionPool, _ => new AsyncLock()), connectionPool.GetConnectionAsync, connectionPool.ReleaseConnection);
		}
	}
}
