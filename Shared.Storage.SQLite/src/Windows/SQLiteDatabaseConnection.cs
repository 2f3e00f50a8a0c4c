/*
 * Wraps a database connection and its release callback for the base class, and keeps the SQLite
 * database it belongs to.
 */
using System;
using System.Data.Common;
using Shared.Storage.Databases;

namespace Shared.Storage.SQLite.Windows
{
	public class SQLiteDatabaseConnection : DatabaseConnection
	{
		public SQLiteDatabaseConnection(SQLiteDatabase database, DbConnection connection, Action<DbConnection> releaseConnection)
			: base(connection, releaseConnection)
		{
			Database = database;
		}

		public SQLiteDatabase Database { get; }
	}
}
