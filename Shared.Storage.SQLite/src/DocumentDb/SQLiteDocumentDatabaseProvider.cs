using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.SQLite.DocumentDb
{
	/// <summary>
	/// The document store on SQLite.
	/// </summary>
	public class SQLiteDocumentDatabaseProvider : SqlDocumentDatabaseProvider
	{
	}
}
