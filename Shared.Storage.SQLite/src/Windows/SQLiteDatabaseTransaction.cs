/*
 * Wraps a database transaction and its connection release callback for the base class, and keeps
 * the SQLite database it belongs to.
 */
using System;
using System.Data.Common;
using Shared.Storage.Databases;

namespace Shared.Storage.SQLite.Windows
{
	public class SQLiteDatabaseTransaction : DatabaseTransaction
	{
		public SQLiteDatabaseTransaction(SQLiteDatabase database, DbTransaction transaction, Action<DbConnection> releaseConnection)
			: base(transaction, releaseConnection)
		{
			Database = database;
		}

		public SQLiteDatabase Database { get; }
	}
}
