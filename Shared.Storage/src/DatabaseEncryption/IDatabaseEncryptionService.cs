using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DatabaseEncryption
{
    public interface IDatabaseEncryptionService
    {
        Task<bool> CheckPasswordAsync(string password, CancellationToken cancellationToken);

        /// <summary>
        /// Sets, changes or (with an empty password) removes the password of the chosen databases.
        /// </summary>
        Task EncryptAsync(string newPassword, bool encryptCoreDatabase, bool encryptReportsDatabase, CancellationToken cancellationToken);
    }
}
