/*
 * Exposes an SQLite connection source as an ISqlDatabase, building connections and transactions
 * from open and release delegates that the provider supplies. An optional AsyncLock serializes
 * transactions: StartTransactionAsync holds it until the transaction's release callback runs.
 * LockForLongRunningQueryAsync takes the same lock, so long queries and transactions exclude each
 * other. With a null lock, as for non-pooled databases, nothing is serialized.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.SQLite.Windows;

namespace Shared.Storage.SQLite
{
	public class SQLiteDatabase: ISqlDatabase
	{
		/// <summary>
		/// Null means no serialization; LockForLongRunningQueryAsync then returns an empty
		/// disposable instead of waiting.
		/// </summary>
		private readonly AsyncLock _transactionLock;
		private readonly Func<CancellationToken, Task<DbConnection>> _openConnectionAsync;
		private readonly Action<DbConnection> _releaseConnection;

		public SQLiteDatabase(AsyncLock transactionLock, Func<CancellationToken, Task<DbConnection>> openConnectionAsync, Action<DbConnection> releaseConnection)
		{
			_transactionLock = transactionLock;
			_openConnectionAsync = openConnectionAsync;
			_releaseConnection = releaseConnection;
		}

		/// <summary>Obtains a transaction lock and returns a token which needs to be disposed once the long running query has finished.</summary>
		public Task<IDisposable> LockForLongRunningQueryAsync(TimeSpan timeout, CancellationToken cancellationToken) => _transactionLock?.LockAsync(timeout, cancellationToken) ?? Task.FromResult((IDisposable)Disposable.Empty);

		/// <summary>
		/// The explicit interface members forward to the public methods, which give direct callers
		/// the SQLite-specific result types.
		/// </summary>
		async Task<IDatabaseConnection> ISqlDatabase.OpenConnectionAsync(CancellationToken cancellationToken) => await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
		async Task<IDatabaseTransaction> ISqlDatabase.StartTransactionAsync(CancellationToken cancellationToken) => await StartTransactionAsync(cancellationToken).ConfigureAwait(false);

		public async Task<DatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken)
		{
			var dbConnection = await _openConnectionAsync(cancellationToken).ConfigureAwait(false);
			return new SQLiteDatabaseConnection(this, dbConnection, _releaseConnection);
		}

		public async Task<SQLiteDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken)
		{
			// The lock is taken before any connection is opened, so a second transaction waits
			// here until the first one releases.
			var acquiredCommitLock = _transactionLock != null ? await _transactionLock.LockAsync(cancellationToken).ConfigureAwait(false) : null;
			try
			{
				var dbTransaction = await Databases.DatabaseTransactionHelper.StartTransactionAsync(_openConnectionAsync, _releaseConnection, c => c.BeginTransaction(), cancellationToken).ConfigureAwait(false);
				// The release callback frees the lock before returning the connection, so the lock
				// is held for the whole life of the transaction.
				return new SQLiteDatabaseTransaction(this, dbTransaction, c =>
				{
					acquiredCommitLock?.Dispose();
					_releaseConnection(c);
				});
			}
			catch
			{
				acquiredCommitLock?.Dispose();
				throw;
			}
		}
	}
}
