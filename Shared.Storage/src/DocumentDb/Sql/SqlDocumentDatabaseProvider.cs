/*
 * Builds the SQL text for the Document table and holds the schema script of the core database.
 * Every statement except the insert ends in the where clause from Where. That clause filters on
 * @DocumentType, adds an Id list when id parameter names are given, and adds a timestamp match
 * when asked. Callers supply parameters with those same names.
 */
using System.Collections.Generic;
using System.Linq;

namespace Shared.Storage.DocumentDb.Sql
{
    /// <summary>
    /// Document SQL that SQLite, PostgreSQL and MS SQL Server all accept.
    /// </summary>
    public class SqlDocumentDatabaseProvider : ISqlDocumentDatabaseProvider
    {
        /// <summary>
        /// The schema of the core database, for SQLite and PostgreSQL: sequences, documents and the
        /// timelines' changes.
        /// </summary>
        public const string CreateScript =
            "create table Sequence(Name varchar(400) not null primary key, Value integer not null);" +
            "create table Document(DocumentType varchar(100) not null, Id varchar(400) not null, Timestamp varchar(50) null, Data text not null, primary key(DocumentType, Id));" +
            "create table TimelineChange(TimelineKey varchar(100) not null, Sequence integer not null, RandomValue integer not null, ChangeType integer not null, " +
            "EntityType varchar(50) not null, EntityId integer not null, OldValues text not null, NewValues text not null, IsUndo integer not null, CreatedUtcTime timestamp not null, " +
            "primary key(TimelineKey, Sequence));" +
            "create index IX_TimelineChange_Entity on TimelineChange(TimelineKey, EntityType, EntityId);";

        public string GetDocumentsSql(IEnumerable<string> idParameters, bool withTimestamp)
        {
            // SqlDocumentDatabase reads the rows by position as Id, Timestamp, Data, so this
            // column order must stay.
            return "select Id, Timestamp, Data from Document" + Where(idParameters, withTimestamp) + " order by Id";
        }

        public string InsertDocumentSql()
        {
            return "insert into Document(DocumentType, Id, Timestamp, Data) values(@DocumentType, @Id, @NewTimestamp, @Data)";
        }

        public string UpdateDocumentSql(bool withTimestamp)
        {
            // The single name "Id" gives "Id in (@Id)", one row. With withTimestamp, that row
            // changes only while its stored timestamp still equals @Timestamp.
            return "update Document set Timestamp = @NewTimestamp, Data = @Data" + Where(new[] { "Id" }, withTimestamp);
        }

        public string DeleteDocumentsSql(IEnumerable<string> idParameters, bool withTimestamp)
        {
            return "delete from Document" + Where(idParameters, withTimestamp);
        }

        private static string Where(IEnumerable<string> idParameters, bool withTimestamp)
        {
            // Example: names Id0 and Id1 with a timestamp give " where DocumentType =
            // @DocumentType and Id in (@Id0, @Id1) and Timestamp = @Timestamp". A null list drops
            // the Id clause and matches every document of the type.
            return " where DocumentType = @DocumentType" +
                   (idParameters == null ? "" : $" and Id in ({string.Join(", ", idParameters.Select(p => "@" + p))})") +
                   (withTimestamp ? " and Timestamp = @Timestamp" : "");
        }
    }
}
