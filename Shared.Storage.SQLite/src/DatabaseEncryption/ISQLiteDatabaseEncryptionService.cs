using Shared.Storage.DatabaseEncryption;

namespace Shared.Storage.SQLite.DatabaseEncryption
{
    /// <summary>
    /// Marks the platform's SQLite encryption service, which RegisterSQLiteStorage looks for.
    /// </summary>
    public interface ISQLiteDatabaseEncryptionService : IDatabaseEncryptionService
    {
    }
}
