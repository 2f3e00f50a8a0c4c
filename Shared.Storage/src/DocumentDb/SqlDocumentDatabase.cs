/*
 * Stores typed objects as JSON rows of the Document table, through SQL that the provider composes.
 * Each public method first looks up the configuration that Configure registered for its type, and
 * throws without one. That configuration gives the type name, reads the id and timestamp, and
 * writes them back onto returned documents. Reads and deletes split the queried ids into parameter
 * batches and run one statement per batch. Creates draw missing ids from a sequence, and updates
 * check and advance the timestamp.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Json;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Sequences;

namespace Shared.Storage.DocumentDb
{
    /// <summary>
    /// JSON documents in the Document table, one row per type and id, each with a timestamp for
    /// optimistic concurrency. A type must be configured before it is stored.
    /// </summary>
    public class SqlDocumentDatabase
    {
        private readonly ISqlDocumentDatabaseProvider _provider;
        private readonly ISqlSequence _sequence;
        /// <summary>
        /// Holds one configuration per CLR type, boxed as object; GetConfiguration casts it back. A
        /// concurrent dictionary lets configuration and lookups come from different threads.
        /// </summary>
        private readonly ConcurrentDictionary<Type, object> _configurations = new ConcurrentDictionary<Type, object>();

        public SqlDocumentDatabase(ISqlDocumentDatabaseProvider provider, ISqlSequence sequence)
        {
            _provider = provider;
            _sequence = sequence;
        }

        public void Configure<T>(DocumentConfiguration<T> configuration)
        {
            // The indexer replaces any configuration given earlier for the same type rather than
            // failing.
            _configurations[typeof(T)] = configuration;
        }

        public async Task<T[]> GetAsync<T>(IDatabaseQueryable queryable, DocumentQuery query, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            var documents = new List<T>();
            foreach (var parameters in GetQueryParameters(configuration, query))
            {
                // Cancellation is checked once before each batch, not while its rows are read.
                cancellationToken.ThrowIfCancellationRequested();
                var sql = _provider.GetDocumentsSql(IdParameterNames(parameters), query.Timestamp != null);
                // Each body is deserialized, then given its id and timestamp through the
                // configuration. The result is the batches in turn, each sorted by Id on its own.
                documents.AddRange(queryable.EnumerateValues(sql, parameters)
                    .Select(r => configuration.UpdateDocumentMetadata(JsonConvert.DeserializeObject<T>(r[2].AsString(), JsonSettings.Default), new DocumentMetadata(r[0].AsString(), r[1].AsString()))));
            }
            return documents.ToArray();
        }

        /// <summary>
        /// Returns the number of documents deleted.
        /// </summary>
        public async Task<int> DeleteAsync<T>(IDatabaseQueryable queryable, DocumentQuery query, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            var deleted = 0;
            foreach (var parameters in GetQueryParameters(configuration, query))
            {
                var sql = _provider.DeleteDocumentsSql(IdParameterNames(parameters), query.Timestamp != null);
                // Affected rows are summed over all batches. A query timestamp applies to every
                // batch, so only documents still carrying it are deleted.
                deleted += await queryable.ExecuteNonQueryAsync(sql, parameters, cancellationToken).ConfigureAwait(false);
            }
            return deleted;
        }

        /// <summary>
        /// Stores a new document and returns it with its id and first timestamp. A document whose
        /// id is taken is refused by the database.
        /// </summary>
        public async Task<T> CreateAsync<T>(IDatabaseQueryable queryable, T document, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            var id = configuration.GetId(document);
            // An empty id or "0" counts as not yet assigned.
            if (string.IsNullOrEmpty(id) || id == "0")
            {
                if (!configuration.GenerateId || !configuration.UseSequence)
                    throw new InvalidOperationException($"Document '{configuration.DocumentType}' has no id.");
                // Each type draws from its own sequence named "Document/" plus its type. A
                // returned value of 42 becomes id "42".
                id = (await _sequence.GetNextValueAsync(queryable, "Document/" + configuration.DocumentType, 1, true, cancellationToken).ConfigureAwait(false)).ToString();
            }
            // A type whose configuration reads no timestamp stores a null one.
            var timestamp = configuration.GetTimestamp == null ? null : RandomSequence.First().Format();
            // The current timestamp is passed as null, since the insert reads only @NewTimestamp.
            await queryable.ExecuteNonQueryAsync(_provider.InsertDocumentSql(), CreateParameters(configuration, document, id, null, timestamp), cancellationToken).ConfigureAwait(false);
            return configuration.UpdateDocumentMetadata(document, new DocumentMetadata(id, timestamp));
        }

        /// <summary>
        /// Replaces a stored document whose timestamp is still the one the document carries, and
        /// returns it with its next timestamp; DBConcurrencyException when it moved on.
        /// </summary>
        public async Task<T> UpdateAsync<T>(IDatabaseQueryable queryable, T document, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            var id = configuration.GetId(document);
            var currentTimestamp = configuration.GetTimestamp?.Invoke(document);
            // The next timestamp comes from the one the document carries, through the
            // configuration. A type without timestamps gets null and is updated by id alone.
            var timestamp = configuration.GetTimestamp == null ? null : configuration.GetNextTimestamp(currentTimestamp);
            var updated = await queryable.ExecuteNonQueryAsync(
                _provider.UpdateDocumentSql(configuration.GetTimestamp != null),
                CreateParameters(configuration, document, id, currentTimestamp, timestamp),
                cancellationToken).ConfigureAwait(false);
            // A missing id also affects zero rows, so it throws the same exception as a moved
            // timestamp.
            if (updated != 1)
                throw new DBConcurrencyException($"Document '{configuration.DocumentType}/{id}' not updated.");
            return configuration.UpdateDocumentMetadata(document, new DocumentMetadata(id, timestamp));
        }

        private DocumentConfiguration<T> GetConfiguration<T>()
        {
            return _configurations.TryGetValue(typeof(T), out var configuration)
                ? (DocumentConfiguration<T>)configuration
                : throw new InvalidOperationException($"Document type '{typeof(T).Name}' is not configured.");
        }

        private static DbQueryParameter[] CreateParameters<T>(DocumentConfiguration<T> configuration, T document, string id, string currentTimestamp, string newTimestamp)
        {
            // Data is serialized with the same settings that reads deserialize with. Properties
            // named in NotSerialized are then removed, so they are not stored, and the JSON is
            // written without indentation.
            var data = JObject.FromObject(document, JsonSerializer.Create(JsonSettings.Default));
            configuration.NotSerialized.ForEach(p => data.Remove(p));
            return new[]
            {
                DbQueryParameter.Create("DocumentType", configuration.DocumentType),
                DbQueryParameter.Create("Id", id),
                DbQueryParameter.Create("Timestamp", currentTimestamp),
                DbQueryParameter.Create("NewTimestamp", newTimestamp),
                DbQueryParameter.Create("Data", data.ToString(Formatting.None))
            };
        }

        /// <summary>
        /// One parameter set per batch of ids; a single set when the query names no ids.
        /// </summary>
        private static IEnumerable<DbQueryParameter[]> GetQueryParameters<T>(DocumentConfiguration<T> configuration, DocumentQuery query)
        {
            // Every set starts with DocumentType, plus Timestamp when the query filters on it.
            var common = new List<DbQueryParameter> { DbQueryParameter.Create("DocumentType", configuration.DocumentType) };
            if (query.Timestamp != null)
                common.Add(DbQueryParameter.Create("Timestamp", query.Timestamp));
            // Null ids mean all documents of the type. An empty array instead yields no set at
            // all, so nothing is read and DeleteAsync returns 0.
            if (query.Ids == null)
            {
                yield return common.ToArray();
                yield break;
            }
            // Ids are numbered by their position in the whole list, so names stay unique. With a
            // batch size of 2, ids a, b and c give {Id0, Id1} and {Id2}, which is two statements.
            foreach (var batch in query.Ids.Select((id, i) => (id, i)).GroupBy(x => x.i / SqlSettings.ParameterBatchSize))
            {
                yield return common.Concat(batch.Select(x => DbQueryParameter.Create("Id" + x.i, x.id))).ToArray();
            }
        }

        private static IEnumerable<string> IdParameterNames(DbQueryParameter[] parameters)
        {
            // DocumentType and Timestamp don't start with "Id", so only the batch's id names are
            // picked. With none it returns null, so Where leaves out the Id clause rather than
            // writing an empty list.
            var ids = parameters.Where(p => p.Name.StartsWith("Id", StringComparison.Ordinal)).Select(p => p.Name).ToArray();
            return ids.Length == 0 ? null : ids;
        }
    }
}
