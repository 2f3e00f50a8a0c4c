/*
 * Stores timeline environments as documents keyed by EnvironmentId, with the timestamp kept as
 * document metadata rather than in the serialized body. SaveAsync creates the document when the
 * environment has no timestamp and updates it otherwise. Each successful save then raises a
 * version counter for caches to compare against. Every read goes through the private query helper
 * on its own connection.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Newtonsoft.Json;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Timelines.Diagnostics
{
    /// <summary>
    /// Timeline environments are documents of the core database.
    /// </summary>
    public class TimelineEnvironmentDatabase
    {
        private readonly DocumentDatabase _database;
        /// <summary>
        /// Starts at 0 and is raised with Interlocked after each save.
        /// </summary>
        private int _version;

        public TimelineEnvironmentDatabase(DocumentDatabase database)
        {
            _database = database;
            // The next timestamp is the stored one parsed as a RandomSequence, advanced with Next
            // and formatted again.
            _database.Documents.Configure(DocumentConfiguration.Create<TimelineEnvironment>()
                .SetDocumentType("TimelineEnvironment")
                .SetId(e => e.EnvironmentId, false)
                .SetComputedTimestamp(e => e.Timestamp?.Format(), t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(e => e.Timestamp)
                .SetUpdateDocumentMetadata((e, m) =>
                {
                    // Copies the metadata timestamp onto the entity, so the caller can pass it to
                    // a later update.
                    e.Timestamp = RandomSequence.Parse(m.Timestamp);
                    return e;
                }));
        }

        /// <summary>
        /// Grows with every save, so caches know when to read again.
        /// </summary>
        public int Version => _version;

        /// <summary>
        /// Null for an unknown environment.
        /// </summary>
        public async Task<TimelineEnvironment> GetAsync(string environmentId, CancellationToken cancellationToken)
        {
            // A null id returns null without opening a connection.
            return environmentId == null ? null : (await GetAsync(DocumentQuery.All.WithIds(environmentId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        }

        public Task<TimelineEnvironment[]> GetAllAsync(CancellationToken cancellationToken) => GetAsync(DocumentQuery.All, cancellationToken);

        /// <summary>
        /// Creates an environment without a timestamp, or updates one whose timestamp is the
        /// stored one.
        /// </summary>
        public async Task<TimelineEnvironment> SaveAsync(TimelineEnvironment environment, CancellationToken cancellationToken)
        {
            // A JSON round trip makes a new object, so setting UpdatedUtcTime does not touch the
            // caller's instance.
            var document = JsonConvert.DeserializeObject<TimelineEnvironment>(JsonConvert.SerializeObject(environment));
            document.UpdatedUtcTime = DateTime.UtcNow;
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var saved = environment.Timestamp == null
                    ? await _database.Documents.CreateAsync(connection, document, cancellationToken).ConfigureAwait(false)
                    : await _database.Documents.UpdateAsync(connection, document, cancellationToken).ConfigureAwait(false);
                // Reached only after the create or update returned, so a failed save leaves the
                // version unchanged.
                Interlocked.Increment(ref _version);
                return saved;
            }
        }

        private async Task<TimelineEnvironment[]> GetAsync(DocumentQuery query, CancellationToken cancellationToken)
        {
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return await _database.Documents.GetAsync<TimelineEnvironment>(connection, query, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
