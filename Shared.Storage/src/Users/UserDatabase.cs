/*
 * Stores users as "User" documents in the core document database, keyed by UserId. The document
 * timestamp is kept out of the JSON and restored from document metadata on read. GetUsersAsync
 * reads users on a fresh connection. SaveUserAsync creates or updates a copy of the user inside a
 * transaction, then raises a version number that UserCache reads.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Newtonsoft.Json;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Users
{
    /// <summary>
    /// Users are documents of the core database.
    /// </summary>
    public class UserDatabase : IUserDatabase
    {
        private readonly DocumentDatabase _database;
        private int _version;

        public UserDatabase(DocumentDatabase database)
        {
            _database = database;
            // When a document is saved, the computed timestamp is the successor of the parsed
            // current one. UserId and Timestamp are rebuilt from metadata rather than taken from
            // the stored JSON.
            _database.Documents.Configure(DocumentConfiguration.Create<ServerUser>()
                .SetDocumentType("User")
                .SetId(u => u.UserId.ToString(), true)
                .SetComputedTimestamp(u => u.Timestamp?.Format(), t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(u => u.Timestamp)
                .SetUpdateDocumentMetadata((u, m) =>
                {
                    u.UserId = int.Parse(m.Id);
                    u.Timestamp = RandomSequence.Parse(m.Timestamp);
                    return u;
                }));
        }

        /// <summary>
        /// Grows with every save, so caches know when to read again.
        /// </summary>
        public int Version => _version;

        public async Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds)
        {
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // An empty id list means no filter, so calling GetUsersAsync with no ids returns
                // every user.
                var query = userIds.Length == 0 ? DocumentQuery.All : DocumentQuery.All.WithIds(userIds.Select(id => id.ToString()).ToArray());
                return (await _database.Documents.GetAsync<ServerUser>(connection, query, cancellationToken).ConfigureAwait(false));
            }
        }

        public async Task<ServerUser> SaveUserAsync(ServerUser user, CancellationToken cancellationToken)
        {
            // A JSON round trip gives a separate object, so setting UpdatedUtcTime below leaves
            // the caller's instance unchanged.
            var document = JsonConvert.DeserializeObject<ServerUser>(JsonConvert.SerializeObject(user));
            document.UpdatedUtcTime = DateTime.UtcNow;
            using (var transaction = await _database.Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // A null Timestamp marks a user that was never stored. Any other value is sent as
                // an update against the stored timestamp.
                var saved = user.Timestamp == null
                    ? await _database.Documents.CreateAsync(transaction, document, cancellationToken).ConfigureAwait(false)
                    : await _database.Documents.UpdateAsync(transaction, document, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
                // The counter is only raised after Commit returns, so a save that throws leaves
                // Version unchanged. Interlocked keeps concurrent saves from losing an increment.
                Interlocked.Increment(ref _version);
                return saved;
            }
        }
    }
}
