/*
 * Builds a SQLite connection string for a database file path.
 */
namespace Shared.Storage.SQLite
{
    public interface ISQLiteConnectionStringFactory
    {
        string CreateConnectionString(string databasePath, string password = "", bool createIfNotExists = false);
    }
}
