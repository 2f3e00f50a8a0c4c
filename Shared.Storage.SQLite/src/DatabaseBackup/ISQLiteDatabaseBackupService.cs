using Shared.Storage.DatabaseBackup;

namespace Shared.Storage.SQLite.DatabaseBackup
{
    /// <summary>
    /// Marks the platform's SQLite backup service, which RegisterSQLiteStorage looks for.
    /// </summary>
    public interface ISQLiteDatabaseBackupService : IDatabaseBackupService
    {
    }
}
