using System.Collections.Generic;
using System.Linq;

namespace Shared.Storage.DocumentDb.Sql
{
    /// <summary>
    /// Document SQL that SQLite, PostgreSQL and MS SQL Server all accept.
    /// </summary>
    public class SqlDocumentDatabaseProvider : ISqlDocumentDatabaseProvider
    {
        public string GetDocumentsSql(IEnumerable<string> idParameters, bool withTimestamp)
        {
            return "select Id, Timestamp, Data from Document" + Where(idParameters, withTimestamp) + " order by Id";
        }

        public string InsertDocumentSql()
        {
            return "insert into Document(DocumentType, Id, Timestamp, Data) values(@DocumentType, @Id, @NewTimestamp, @Data)";
        }

        public string UpdateDocumentSql(bool withTimestamp)
        {
            return "update Document set Timestamp = @NewTimestamp, Data = @Data" + Where(new[] { "Id" }, withTimestamp);
        }

        public string DeleteDocumentsSql(IEnumerable<string> idParameters, bool withTimestamp)
        {
            return "delete from Document" + Where(idParameters, withTimestamp);
        }

        private static string Where(IEnumerable<string> idParameters, bool withTimestamp)
        {
            return " where DocumentType = @DocumentType" +
                   (idParameters == null ? "" : $" and Id in ({string.Join(", ", idParameters.Select(p => "@" + p))})") +
                   (withTimestamp ? " and Timestamp = @Timestamp" : "");
        }
    }
}
