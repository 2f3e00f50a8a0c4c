/*
 * Prepares a SQL Server database for versioned schema updates. Connections come from a non-pooled
 * database obtained from the provider, updates run inside serializable transactions that
 * CommitUpdate finishes, and version checks are handed to SqlUpgradeHelper. Nothing here creates
 * or backs up a database; the existence check only makes sure snapshot isolation is allowed on the
 * catalog named in the connection string.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.DocumentDb.Sql;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;

namespace Shared.Storage.MsSql.DatabaseInitialization
{
	public class MsSqlDatabaseUpdateProvider : IDatabaseUpdaterProvider
	{
		private readonly MsSqlDatabaseProvider _databaseProvider;
		private readonly SqlConnectionInfo _connectionInfo;
		private readonly MsSqlDatabase _database;

		public string DatabaseKey { get; }
		public string DatabaseName { get; }

		public MsSqlDatabaseUpdateProvider(MsSqlDatabaseProvider databaseProvider, SqlConnectionInfo connectionInfo)
		{
			_databaseProvider = databaseProvider;
			_connectionInfo = connectionInfo;
			_database = databaseProvider.GetNonConnectionPooledDatabase(connectionInfo);

			DatabaseKey = $"mssql:{connectionInfo}";
			// For example, "Data Source=srv;Initial Catalog=App" gives the name "srv, App".
			DatabaseName = CreateDatabaseName(connectionInfo);
		}

		public IDatabaseConnection OpenConnection()
		{
			return _database.OpenConnectionAsync(CancellationToken.None).Result;
		}

		public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
		{
			return _databaseProvider.CloseConnectionPoolAsync(cancellationToken);
		}

		public IDatabaseQueryable StartUpdate()
		{
			// CommitUpdate casts its argument to MsSqlDatabaseTransaction, so it should be given
			// the queryable returned here.
			return _database.StartTransactionAsync(IsolationLevel.Serializable, CancellationToken.None).Result;
		}

		public void CommitUpdate(IDatabaseQueryable queryable)
		{
			((MsSqlDatabaseTransaction)queryable).Commit();
		}

		/// <summary>
		/// Returns true whenever the check finishes; a connection or SQL failure surfaces as an
		/// exception rather than as false.
		/// </summary>
		public bool DatabaseExists()
		{
			using (var c = OpenConnection())
				EnsureSnapshotIsolationAllowed(c, new SqlConnectionStringBuilder(_connectionInfo.ConnectionString).InitialCatalog);

			return true;
		}

		public string CheckDatabaseForErrors()
		{
			return null;
		}

		public void CreateDatabase()
		{
			if (!DatabaseExists())
				throw new InvalidOperationException("Database needs to be created manually.");
		}

		public virtual IDatabaseUpdaterProvider CreateTemporaryDatabaseBackup()
		{
			// No copy is made: the updater itself serves as the backup, and the switch below does
			// nothing.
			return this;
		}

		public virtual void SwitchDatabaseWithTemporaryBackup(IDatabaseUpdaterProvider backup)
		{
		}

		public DatabaseVersionCheckResult CheckDatabaseVersion(
			DatabaseVersionRow latestVersionRow,
			DatabaseLastUseRow lastUseRow,
			ISqlDatabaseVersionUpdater[] updaters)
		{
			return SqlUpgradeHelper.CheckDatabaseVersion(latestVersionRow, lastUseRow, updaters);
		}

		public ISqlDatabaseVersionUpdater[] GetUpgraders(
			DatabaseVersionRow latestVersionRow,
			DatabaseLastUseRow lastUseRow,
			ISqlDatabaseVersionUpdater[] updaters)
		{
			return SqlUpgradeHelper.GetUpgraders(latestVersionRow, lastUseRow, updaters);
		}

		private void EnsureSnapshotIsolationAllowed(IDatabaseConnection connection, string databaseName)
		{
			var snapshotIsolation = connection.ExecuteScalarAsync("select snapshot_isolation_state FROM sys.databases WHERE name = @DatabaseName",
				new[] { DbQueryParameter.Create("DatabaseName", databaseName) }, CancellationToken.None).Result.AsInt32();

			// In sys.databases a state of 0 means snapshot isolation is off; any other state
			// leaves the database unchanged.
			if (snapshotIsolation == 0)
			{
				// Closing brackets are doubled so the name stays inside the delimiters, e.g. a]b
				// becomes [a]]b].
				connection.ExecuteNonQueryAsync($"alter database [{databaseName.Replace("]", "]]")}] set allow_snapshot_isolation on", CancellationToken.None).Wait();

				ApplicationLog.WriteInfo("Snapshot isolation enabled.");
			}
		}

		private string CreateDatabaseName(SqlConnectionInfo connectionInfo)
		{
			// A connection string that fails to parse yields a placeholder name instead of an
			// exception.
			try
			{
				var builder = new SqlConnectionStringBuilder(connectionInfo.ConnectionString);
				return $"{builder.DataSource}, {builder.InitialCatalog}";
			}
			catch
			{
				return "(invalid connection string)";
			}
		}
	}
}
