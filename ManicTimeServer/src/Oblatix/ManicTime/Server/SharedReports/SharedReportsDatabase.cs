/*
 * Stores shared reports as documents whose id is the report's hash. GetSharedReportByHashAsync
 * looks a report up by that hash and returns null when no document matches.
 * CreateSharedReportAsync saves a new report and returns what the document store gives back.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;

namespace Oblatix.ManicTime.Server.SharedReports
{
    /// <summary>
    /// Shared reports are documents of the core database, by hash.
    /// </summary>
    public class SharedReportsDatabase
    {
        private readonly DocumentDatabase _database;

        public SharedReportsDatabase(DocumentDatabase database)
        {
            _database = database;
            _database.Documents.Configure(DocumentConfiguration.Create<SharedReport>()
                .SetDocumentType("SharedReport")
                .SetId(r => r.Hash, false));
        }

        /// <summary>
        /// Null for an unknown hash.
        /// </summary>
        public async Task<SharedReport> GetSharedReportByHashAsync(string hash, CancellationToken cancellationToken)
        {
            // A null or empty hash returns null at once, without opening a connection.
            if (string.IsNullOrEmpty(hash))
                return null;
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // At most one document can have a given id, so SingleOrDefault gives the report or
                // null.
                return (await _database.Documents.GetAsync<SharedReport>(connection, DocumentQuery.All.WithIds(hash), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            }
        }

        public async Task<SharedReport> CreateSharedReportAsync(SharedReport sharedReport, CancellationToken cancellationToken)
        {
            using (var connection = await _database.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The report is created on a plain connection rather than a transaction. The
                // caller gets the object that the document store returns from the create.
                return await _database.Documents.CreateAsync(connection, sharedReport, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
