using System.IO;

namespace Shared.Storage.Sqlite
{
    public class SqliteConnectionStringFactory : Shared.Storage.SQLite.ISQLiteConnectionStringFactory
    {
        public string CreateConnectionString(string databasePath, string password = "", bool createIfNotExists = false)
        {
            // When createIfNotExists is false, Mode=ReadWrite makes opening a missing file fail
            // instead of creating it. The password parameter is not used here. Pooling is off: a
            // pooled handle would stay on a file that a backup, upgrade or password change moves.
            return $@"Data Source={Path.GetFullPath(databasePath)}{(createIfNotExists ? "" : ";Mode=ReadWrite")};Pooling=False";
        }
    }
}
