/*
 * Reads and writes the Registry table with SQL that the provider supplies. Callers pass the
 * queryable to use, so registry work runs on whatever connection or transaction they hold. Each
 * write names the timestamp last read. SetAsync advances that timestamp with RandomSequence.Next,
 * and both SetAsync and DeleteAsync throw DBConcurrencyException unless exactly one row is
 * affected.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Databases;

namespace Shared.Storage.DatabaseRegistry
{
    /// <summary>
    /// Keyed values with optimistic concurrency: a change names the timestamp it expects, and a
    /// row whose timestamp moved on is not changed (DBConcurrencyException).
    /// </summary>
    public class DatabaseRegistryTable
    {
        private readonly IDatabaseRegistryTableProvider _provider;

        public DatabaseRegistryTable(IDatabaseRegistryTableProvider provider)
        {
            _provider = provider;
        }

        public Task InitializeAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
        {
            return queryable.ExecuteScriptAsync(_provider.CreateScript(), cancellationToken);
        }

        /// <summary>
        /// A null scalar from the table-exists query is read as "no Registry table yet".
        /// </summary>
        public async Task<bool> IsInitializedAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
        {
            return await queryable.ExecuteScalarAsync(_provider.TableExistsSql(), cancellationToken).ConfigureAwait(false) != null;
        }

        /// <summary>
        /// Inserts the key when currentTimestamp is null, otherwise updates the row that still has
        /// that timestamp.
        /// </summary>
        public async Task<DatabaseRegistryEntry> SetAsync(IDatabaseQueryable queryable, string key, string value, RandomSequence currentTimestamp, CancellationToken cancellationToken)
        {
            // The new timestamp is the successor of the expected one, or RandomSequence.First()
            // for a new key; the returned entry carries it for the next change.
            var entry = new DatabaseRegistryEntry(key, value, currentTimestamp?.Next() ?? RandomSequence.First(), DateTime.UtcNow);
            // UpdatedUtcTime goes in with its kind dropped to Unspecified, so the column receives
            // the bare UTC clock value; CurrentTimestamp is null on insert.
            var parameters = new[]
            {
                DbQueryParameter.Create("RegistryKey", key),
                DbQueryParameter.Create("Value", value),
                DbQueryParameter.Create("Timestamp", entry.Timestamp.Format()),
                DbQueryParameter.Create("UpdatedUtcTime", DateTime.SpecifyKind(entry.UpdatedUtcTime, DateTimeKind.Unspecified)),
                DbQueryParameter.Create("CurrentTimestamp", currentTimestamp?.Format())
            };
            var sql = currentTimestamp == null ? _provider.CreateSql() : _provider.UpdateSql();
            // Exactly one affected row counts as success. On an update, zero rows means the key is
            // gone or its timestamp has moved on.
            if (await queryable.ExecuteNonQueryAsync(sql, parameters, cancellationToken).ConfigureAwait(false) != 1)
                throw new DBConcurrencyException($"Registry key '{key}' not saved.");
            return entry;
        }

        public async Task DeleteAsync(IDatabaseQueryable queryable, string key, RandomSequence currentTimestamp, CancellationToken cancellationToken)
        {
            // currentTimestamp must not be null here, because Format is called on it directly.
            var parameters = new[] { DbQueryParameter.Create("RegistryKey", key), DbQueryParameter.Create("CurrentTimestamp", currentTimestamp.Format()) };
            if (await queryable.ExecuteNonQueryAsync(_provider.DeleteSql(), parameters, cancellationToken).ConfigureAwait(false) != 1)
                throw new DBConcurrencyException($"Registry key '{key}' not deleted.");
        }

        public DatabaseRegistryEntry GetByKey(IDatabaseQueryable queryable, string key)
        {
            // SingleOrDefault returns null for a missing key and throws if the query returns more
            // than one row.
            return queryable.EnumerateValues(_provider.GetByKeySql(), DbQueryParameter.Create("RegistryKey", key)).Select(CreateEntry).SingleOrDefault();
        }

        /// <summary>
        /// The entries whose key starts with keyStart.
        /// </summary>
        public DatabaseRegistryEntry[] GetByKeyStart(IDatabaseQueryable queryable, string keyStart)
        {
            // The database pattern can match more than the prefix. For example, keyStart "a_b"
            // becomes "a_b%", which may also match "axb1"; the ordinal StartsWith filter drops
            // such rows.
            return queryable.EnumerateValues(_provider.GetByKeyStartSql(), DbQueryParameter.Create("RegistryKeyStart", keyStart + "%"))
                .Select(CreateEntry)
                .Where(e => e.Key.StartsWith(keyStart, StringComparison.Ordinal))
                .ToArray();
        }

        private static DatabaseRegistryEntry CreateEntry(object[] row)
        {
            // Columns are read in the order key, value, timestamp and updated time, and the
            // timestamp text is parsed back into a RandomSequence.
            return new DatabaseRegistryEntry(row[0].AsString(), row[1].AsString(), RandomSequence.Parse(row[2].AsString()), row[3].AsUtcDateTime());
        }
    }
}
