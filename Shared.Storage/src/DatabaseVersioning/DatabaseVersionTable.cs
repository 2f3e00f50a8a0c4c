/*
 * Keeps the versions and last use of a database as registry entries, and goes through
 * DatabaseRegistryTable for every read and write. The version lives only in the entry key, and
 * reads parse it back from there; last-use details travel as JSON in the entry value. Callers pass
 * in the queryable, so writes run inside whatever transaction it belongs to.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Newtonsoft.Json;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.Databases;

namespace Shared.Storage.DatabaseVersioning
{
    /// <summary>
    /// Versions and last use of a database, kept in its registry: one row per applied version
    /// (Database/{name}/Version/{version}, never updated) and one last-use row
    /// (Database/{name}/LastUse) holding JSON details.
    /// </summary>
    public class DatabaseVersionTable
    {
        public async Task<DatabaseVersionRow> SetAsync(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName, Version version, string details, RandomSequence currentTimestamp, CancellationToken cancellationToken)
        {
            // Example: databaseName "Core" and version 2.1 give the key
            // "Database/Core/Version/2.1". The details text becomes the entry value, and the
            // returned row carries the timestamp the registry hands back.
            var entry = await registryTable.SetAsync(queryable, VersionKeyStart(databaseName) + version, details, currentTimestamp, cancellationToken).ConfigureAwait(false);
            return new DatabaseVersionRow(version, entry.Timestamp);
        }

        public async Task<DatabaseLastUseRow> SetLastUseAsync(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName, DatabaseLastUseDetails details, RandomSequence currentTimestamp, CancellationToken cancellationToken)
        {
            // Json.NET reads the details back in GetLastUse through the constructor, whose
            // parameter names match the read-only properties.
            var entry = await registryTable.SetAsync(queryable, LastUseKey(databaseName), JsonConvert.SerializeObject(details), currentTimestamp, cancellationToken).ConfigureAwait(false);
            return new DatabaseLastUseRow(details, entry.Timestamp);
        }

        /// <summary>
        /// The highest version applied, or null when none is.
        /// </summary>
        public DatabaseVersionRow GetLatest(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName)
        {
            // The prefix ends in a slash, so Substring leaves only the version text, such as
            // "2.1"; a suffix that is not a version makes Version.Parse throw FormatException.
            var keyStart = VersionKeyStart(databaseName);
            // Versions compare field by field, so 1.10 ranks above 1.9, which text order would not
            // do; with no matching entries FirstOrDefault yields null.
            return registryTable.GetByKeyStart(queryable, keyStart)
                .Select(e => new DatabaseVersionRow(Version.Parse(e.Key.Substring(keyStart.Length)), e.Timestamp))
                .OrderByDescending(r => r.Version)
                .FirstOrDefault();
        }

        public DatabaseLastUseRow GetLastUse(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName)
        {
            var entry = registryTable.GetByKey(queryable, LastUseKey(databaseName));
            return entry == null ? null : new DatabaseLastUseRow(JsonConvert.DeserializeObject<DatabaseLastUseDetails>(entry.Value), entry.Timestamp);
        }

        private static string VersionKeyStart(string databaseName) => $"Database/{databaseName}/Version/";

        private static string LastUseKey(string databaseName) => $"Database/{databaseName}/LastUse";
    }
}
