using System.Collections.Generic;

namespace Shared.Storage.DocumentDb.Sql
{
    /// <summary>
    /// The SQL of the Document table (DocumentType, Id, Timestamp, Data). Parameters: @DocumentType,
    /// @Id, @Timestamp, @NewTimestamp, @Data; the id parameter names are given without @.
    /// </summary>
    public interface ISqlDocumentDatabaseProvider
    {
        string GetDocumentsSql(IEnumerable<string> idParameters, bool withTimestamp);

        string InsertDocumentSql();

        string UpdateDocumentSql(bool withTimestamp);

        string DeleteDocumentsSql(IEnumerable<string> idParameters, bool withTimestamp);
    }
}
