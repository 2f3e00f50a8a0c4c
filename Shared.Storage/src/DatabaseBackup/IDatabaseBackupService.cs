using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DatabaseBackup
{
    public interface IDatabaseBackupService
    {
        /// <summary>
        /// Writes a copy of the core database to backupPath, through tempPath, protected by the
        /// password when one is given.
        /// </summary>
        Task BackupAsync(string backupPath, string tempPath, bool overwriteOld, string password, CancellationToken cancellationToken);
    }
}
