namespace Shared.Storage.DatabaseRegistry
{
    public static class DatabaseRegistryScripts
    {
        /// <summary>
        /// Written for both SQLite and PostgreSQL. Timestamp holds a formatted RandomSequence.
        /// </summary>
        public const string CreateDatabaseRegistry =
            "create table Registry(" +
            "RegistryKey varchar(400) not null primary key, " +
            "Value text null, " +
            "Timestamp varchar(50) not null, " +
            "UpdatedUtcTime timestamp not null)";
    }
}
