/*
 * Immutable record of the application name and version that last used a database and the database
 * version it saw. DatabaseVersionTable stores it as JSON and rebuilds it through this constructor.
 * ToString gives, for example, "App 3.2, database version 7".
 */
namespace Shared.Storage.DatabaseVersioning
{
    /// <summary>
    /// Which application last used a database, and the database version it knew.
    /// </summary>
    public class DatabaseLastUseDetails
    {
        public DatabaseLastUseDetails(string databaseVersion, string applicationName, string applicationVersion)
        {
            DatabaseVersion = databaseVersion;
            ApplicationName = applicationName;
            ApplicationVersion = applicationVersion;
        }

        public string DatabaseVersion { get; }

        public string ApplicationName { get; }

        public string ApplicationVersion { get; }

        public override string ToString()
        {
            return $"{ApplicationName} {ApplicationVersion}, database version {DatabaseVersion}";
        }
    }
}
