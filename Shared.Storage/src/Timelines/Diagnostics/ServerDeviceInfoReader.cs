/*
 * Supplies a device identity for this server. It combines a random environment id, stored once as
 * a document in the database, with the machine name. The constructor registers the document type
 * with a fixed id. GetDeviceInfoAsync reads or creates that document under a semaphore on the
 * first call, then returns the same DeviceInfo on every later call.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Timelines.Diagnostics
{
    /// <summary>
    /// This server as a device: its environment id is made once and kept in the core database.
    /// </summary>
    public class ServerDeviceInfoReader : IDeviceInfoReader
    {
        private readonly DocumentDatabase _database;
        /// <summary>
        /// Lets one caller in at a time, so two concurrent first calls cannot both create a
        /// document.
        /// </summary>
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private DeviceInfo _deviceInfo;

        public ServerDeviceInfoReader(DocumentDatabase database)
        {
            _database = database;
            _database.Documents.Configure(DocumentConfiguration.Create<ServerDeviceDocument>()
                .SetDocumentType("ServerDevice")
                .SetId(d => "Server", false));
        }

        public async Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken)
        {
            await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_deviceInfo == null)
                {
                    using (var transaction = await _database.Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // SingleOrDefault throws if more than one device document is found.
                        var device = (await _database.Documents.GetAsync<ServerDeviceDocument>(transaction, DocumentQuery.All, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
                        if (device == null)
                        {
                            device = await _database.Documents.CreateAsync(transaction, new ServerDeviceDocument { EnvironmentId = Guid.NewGuid().ToString("N") }, cancellationToken).ConfigureAwait(false);
                            // Commits only when a document was created; when one was only read,
                            // the transaction is disposed without a commit.
                            transaction.Commit();
                        }
                        // Cached only after everything above succeeded; if a step throws,
                        // _deviceInfo stays null and the next call tries again.
                        _deviceInfo = new DeviceInfo(device.EnvironmentId, Environment.MachineName);
                    }
                }
                return _deviceInfo;
            }
            finally
            {
                _lock.Release();
            }
        }

        private class ServerDeviceDocument
        {
            public string EnvironmentId { get; set; }
        }
    }
}
