/*
 * Opens SQL Server connections and transactions from one connection string and wraps them in the
 * MsSql connection and transaction types, which quote identifiers in brackets. Each open makes a
 * new SqlConnection and opens it through DatabaseTransactionHelper.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.MsSql
{
	/// <summary>
	/// Transactions run in snapshot isolation, which the database allows once initialization has
	/// turned it on; schema updates ask for serializable.
	/// </summary>
	public class MsSqlDatabase : ISqlDatabase
	{
		private readonly string _connectionString;

		public MsSqlDatabase(string connectionString)
		{
			_connectionString = connectionString;
		}

		async Task<IDatabaseConnection> ISqlDatabase.OpenConnectionAsync(CancellationToken cancellationToken) => await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

		/// <summary>
		/// Callers that go through the interface always get snapshot isolation; other levels need
		/// the public StartTransactionAsync.
		/// </summary>
		async Task<IDatabaseTransaction> ISqlDatabase.StartTransactionAsync(CancellationToken cancellationToken) => await StartTransactionAsync(IsolationLevel.Snapshot, cancellationToken).ConfigureAwait(false);

		/// <summary>
		/// No lock is taken: the empty disposable is returned at once, so long-running queries are
		/// not kept apart here.
		/// </summary>
		public Task<IDisposable> LockForLongRunningQueryAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult((IDisposable)Disposable.Empty);

		public async Task<MsSqlDatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken)
		{
			return new MsSqlDatabaseConnection(await OpenAsync(cancellationToken).ConfigureAwait(false));
		}

		public async Task<MsSqlDatabaseTransaction> StartTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken)
		{
			// The helper is given how to open a connection, how to dispose it and how to begin a
			// transaction at the requested level. It returns the DbTransaction that is wrapped on
			// the next line.
			var transaction = await DatabaseTransactionHelper.StartTransactionAsync(OpenAsync, c => c.Dispose(), c => c.BeginTransaction(isolationLevel), cancellationToken).ConfigureAwait(false);
			return new MsSqlDatabaseTransaction(transaction);
		}

		private Task<DbConnection> OpenAsync(CancellationToken cancellationToken) => DatabaseTransactionHelper.OpenConnectionAsync(new SqlConnection(_connectionString), cancellationToken);
	}
}
