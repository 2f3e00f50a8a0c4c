using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.SQLite.DocumentDb
{
	/// <summary>
	/// The document store on SQLite and the schema of the core database: sequences, documents and
	/// the timelines' changes.
	/// </summary>
	public class SQLiteDocumentDatabaseProvider : SqlDocumentDatabaseProvider
	{
		public const string CreateScript =
			"create table Sequence(Name varchar(400) not null primary key, Value integer not null);" +
			"create table Document(DocumentType varchar(100) not null, Id varchar(400) not null, Timestamp varchar(50) null, Data text not null, primary key(DocumentType, Id));" +
			"create table TimelineChange(TimelineKey varchar(100) not null, Sequence integer not null, RandomValue integer not null, ChangeType integer not null, " +
			"EntityType varchar(50) not null, EntityId integer not null, OldValues text not null, NewValues text not null, IsUndo integer not null, CreatedUtcTime timestamp not null, " +
			"primary key(TimelineKey, Sequence));" +
			"create index IX_TimelineChange_Entity on TimelineChange(TimelineKey, EntityType, EntityId);";
	}
}
