/*
 * Base for reports that copy data into their own tables. The report is tracked by a single
 * document in the document database, whose id is the public report name and whose stamp is a
 * RandomSequence. UpdateReportAsync moves the stamp and runs the subclass's writeRows callback in
 * one transaction; WriteRowsAsync is the usual writer for that callback. DeleteReportAsync needs
 * the exact current stamp and clears whole tables. Readers open their own connection and use
 * GetReportTimestampAsync and GetRowsAsync.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Reporting.Sql
{
    /// <summary>
    /// A report that mirrors a store of the core database (teams, categories, environments) into
    /// tables of the report database. A report document's stamp guards every write; each table's
    /// first column is its key.
    /// </summary>
    public abstract class SqlReportMirrorDatabase<TDocument>
    {
        /// <summary>
        /// The document id of the report; every document query here filters on it.
        /// </summary>
        private readonly string _publicReportName;
        private readonly ISqlDatabase _database;
        private readonly SqlDocumentDatabase _documentDatabase;
        private readonly Func<string, string, TDocument> _createDocument;
        private readonly Func<TDocument, string> _getTimestamp;

        /// <summary>
        /// The report document is made from its name and stamp by createDocument.
        /// </summary>
        protected SqlReportMirrorDatabase(string documentType, string reportName, ISqlDatabase database, SqlDocumentDatabase documentDatabase,
            Func<string, string, TDocument> createDocument, Func<TDocument, string> getTimestamp)
        {
            _publicReportName = ReportNames.GetPublicName(reportName);
            _database = database;
            _documentDatabase = documentDatabase;
            _createDocument = createDocument;
            _getTimestamp = getTimestamp;
            // The id is always the public name, and sequences are disabled. The configuration
            // derives each new stamp from the stored one as Parse(t).Next(). Document metadata is
            // rebuilt through createDocument from the id and the new stamp.
            _documentDatabase.Configure(DocumentConfiguration.Create<TDocument>()
                .SetDocumentType(documentType)
                .SetId(r => _publicReportName, false)
                .DisableSequence()
                .SetComputedTimestamp(getTimestamp, t => RandomSequence.Parse(t).Next().Format())
                .SetUpdateDocumentMetadata((r, m) => createDocument(m.Id, m.Timestamp)));
        }

        /// <summary>
        /// Null while no report is stored.
        /// </summary>
        public async Task<RandomSequence> GetReportTimestampAsync(CancellationToken cancellationToken)
        {
            // The id is fixed, so at most one document matches; SingleOrDefault returns null when
            // the report has never been created.
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return (await _documentDatabase.GetAsync<TDocument>(connection, DocumentQuery.All.WithIds(_publicReportName), cancellationToken).ConfigureAwait(false))
                    .Select(r => RandomSequence.Parse(_getTimestamp(r))).SingleOrDefault();
            }
        }

        /// <summary>
        /// Moves the report stamp (creating the report when timestamp is null), then writes the rows.
        /// </summary>
        protected async Task<RandomSequence> UpdateReportAsync(RandomSequence timestamp, Func<IDatabaseTransaction, Task> writeRows, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The document carries the caller's stamp; null means a new report, which is
                // created rather than updated. The document returned by the database holds the
                // moved stamp.
                var document = _createDocument(_publicReportName, timestamp?.Format());
                document = timestamp == null
                    ? await _documentDatabase.CreateAsync(transaction, document, cancellationToken).ConfigureAwait(false)
                    : await _documentDatabase.UpdateAsync(transaction, document, cancellationToken).ConfigureAwait(false);
                // The rows are written in the same transaction as the stamp move. Commit is
                // reached only when both succeed.
                await writeRows(transaction).ConfigureAwait(false);
                transaction.Commit();
                return RandomSequence.Parse(_getTimestamp(document));
            }
        }

        /// <summary>
        /// Deletes the report whose stamp is still the given one, with every row of the tables.
        /// </summary>
        protected async Task DeleteReportAsync(RandomSequence timestamp, IEnumerable<DbTable> tables, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The stamp is checked before any table is cleared. A stale or missing stamp
                // throws with nothing deleted.
                if (await _documentDatabase.DeleteAsync<TDocument>(transaction, DocumentQuery.All.WithIds(_publicReportName).WithTimestamp(timestamp.Format()), cancellationToken).ConfigureAwait(false) != 1)
                    throw new DBConcurrencyException($"Report '{_publicReportName}' not deleted.");
                foreach (var table in tables)
                {
                    // Every row of each table is deleted, without a filter; the tables belong to
                    // this report alone.
                    await transaction.ExecuteNonQueryAsync($"delete from {table.Name}", cancellationToken).ConfigureAwait(false);
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// create receives each row's values in the table's column order, matching the select list.
        /// </summary>
        protected async Task<T[]> GetRowsAsync<T>(DbTable table, Func<object[], T> create, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return connection.EnumerateValues($"select {string.Join(", ", table.Columns.Select(c => c.Name))} from {table.Name}").Select(create).ToArray();
            }
        }

        /// <summary>
        /// Deletes, updates and inserts rows of one table by its key column; every update must
        /// find its row.
        /// </summary>
        protected static async Task WriteRowsAsync<TKey>(IDatabaseTransaction transaction, DbTable table, TKey[] deleteKeys, DbRow[] updateRows, DbRow[] createRows, CancellationToken cancellationToken)
        {
            // The first column is the key for deletes and updates, so tables must declare their
            // key first.
            var key = table.Columns[0].Name;
            foreach (var batch in deleteKeys.Batch(SqlSettings.ParameterBatchSize))
            {
                // Parameter names are the key name plus an index, such as @TeamId0 and @TeamId1
                // for a key column TeamId, and they restart in each batch.
                var parameters = batch.Select((k, i) => DbQueryParameter.Create(key + i, k)).ToArray();
                await transaction.ExecuteNonQueryAsync($"delete from {table.Name} where {key} in ({string.Join(", ", parameters.Select(p => "@" + p.Name))})", parameters, cancellationToken).ConfigureAwait(false);
            }

            // For columns (Id, Name, Color) this gives "update T set Name = @Name, Color = @Color
            // where Id = @Id".
            var updateSql = $"update {table.Name} set {string.Join(", ", table.Columns.Skip(1).Select(c => $"{c.Name} = @{c.Name}"))} where {key} = @{key}";
            foreach (var row in updateRows)
            {
                var parameters = table.Columns.Select((c, i) => new DbQueryParameter(c.Name, row.Values[i], c.Type)).ToArray();
                // Updating no row means the key is gone, which is reported with the key value.
                if (await transaction.ExecuteNonQueryAsync(updateSql, parameters, cancellationToken).ConfigureAwait(false) != 1)
                    throw new DBConcurrencyException($"Row '{row.Values[0]}' of table '{table.Name}' not updated.");
            }

            // Inserts run last, after all deletes and updates.
            await transaction.InsertRowsAsync(table, createRows, cancellationToken).ConfigureAwait(false);
        }
    }
}
