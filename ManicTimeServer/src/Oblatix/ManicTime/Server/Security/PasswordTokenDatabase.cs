/*
 * Stores one-time password tokens as documents whose id is the token text itself. CreateAsync
 * makes a random token for a user and saves it. GetAsync reads it back when the token is
 * presented. DeleteAsync removes it and reports whether it was still there. Reading does not
 * consume a token, so the caller has to delete it after use.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;

namespace Oblatix.ManicTime.Server.Security
{
    /// <summary>
    /// Password tokens are documents of the core database, keyed by the token.
    /// </summary>
    public class PasswordTokenDatabase
    {
        private readonly DocumentDatabase _database;

        public PasswordTokenDatabase(DocumentDatabase database)
        {
            _database = database;
            // The document type is configured in the constructor, so it is in place before any
            // create, get or delete.
            _database.Documents.Configure(DocumentConfiguration.Create<PasswordToken>()
                .SetDocumentType("PasswordToken")
                .SetId(t => t.Token, false));
        }

        public async Task<string> CreateAsync(int userId, CancellationToken cancellationToken)
        {
            // 32 random bytes become 64 hex characters, and these form both the token and the
            // document id.
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            using (var transaction = await _database.Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                await _database.Documents.CreateAsync(transaction, new PasswordToken { Token = token, UserId = userId }, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
            }
            return token;
        }

        /// <summary>
        /// Null for an unknown token.
        /// </summary>
        public async Task<PasswordToken> GetAsync(string token, CancellationToken cancellationToken)
        {
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // A null token is queried as an empty id instead of being passed through.
                // SingleOrDefault gives null when no document has that id.
                return (await _database.Documents.GetAsync<PasswordToken>(connection, DocumentQuery.All.WithIds(token ?? string.Empty), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            }
        }

        /// <summary>
        /// False when the token was already gone.
        /// </summary>
        public async Task<bool> DeleteAsync(string token, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var deleted = await _database.Documents.DeleteAsync<PasswordToken>(transaction, DocumentQuery.All.WithIds(token), cancellationToken).ConfigureAwait(false);
                transaction.Commit();
                // The count of deleted documents is 1 when the token existed and 0 when it was
                // already gone.
                return deleted == 1;
            }
        }
    }
}
