using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.SQLite.DocumentDb
{
	/// <summary>
	/// The document store on SQLite and the schema of the core database.
	/// </summary>
	public class SQLiteDocumentDatabaseProvider : SqlDocumentDatabaseProvider
	{
		public const string CreateScript =
			"create table Sequence(Name varchar(400) not null primary key, Value integer not null);" +
			"create table Document(DocumentType varchar(100) not null, Id varchar(400) not null, Timestamp varchar(50) null, Data text not null, primary key(DocumentType, Id));";
	}
}
