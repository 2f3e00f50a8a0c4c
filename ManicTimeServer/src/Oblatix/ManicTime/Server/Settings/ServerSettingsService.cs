/*
 * Keeps the server settings as exactly one document in the core database. GetAsync falls back to
 * new default settings when nothing is stored. SaveAsync replaces the stored document inside a
 * single transaction.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;

namespace Oblatix.ManicTime.Server.Settings
{
    /// <summary>
    /// The settings are one document of the core database.
    /// </summary>
    public class ServerSettingsService : IServerSettingsService
    {
        private readonly DocumentDatabase _database;

        public ServerSettingsService(DocumentDatabase database)
        {
            _database = database;
            // Every settings object maps to the fixed id "Server", so only one settings document
            // can exist.
            _database.Documents.Configure(DocumentConfiguration.Create<ServerSettings>()
                .SetDocumentType("ServerSettings")
                .SetId(s => "Server", false));
        }

        public async Task<ServerSettings> GetAsync(CancellationToken cancellationToken)
        {
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // SingleOrDefault relies on SaveAsync keeping at most one document. When none
                // exists, the defaults are returned without being saved.
                return (await _database.Documents.GetAsync<ServerSettings>(connection, DocumentQuery.All, cancellationToken).ConfigureAwait(false)).SingleOrDefault()
                       ?? new ServerSettings();
            }
        }

        public async Task SaveAsync(ServerSettings settings, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // All existing settings documents are deleted before the create, in the same
                // transaction, so that create never meets an existing id.
                await _database.Documents.DeleteAsync<ServerSettings>(transaction, DocumentQuery.All, cancellationToken).ConfigureAwait(false);
                await _database.Documents.CreateAsync(transaction, settings, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
            }
        }
    }
}
