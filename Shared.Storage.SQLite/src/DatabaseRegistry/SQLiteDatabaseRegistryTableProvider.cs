/*
 * Supplies SQLite SQL text for the Registry key-value table: the creation script, an existence
 * check against sqlite_master, and the insert, update, delete and lookup statements with named
 * parameters.
 */
using Shared.Storage.DatabaseRegistry;

namespace Shared.Storage.SQLite.DatabaseRegistry
{
    public class SQLiteDatabaseRegistryTableProvider : IDatabaseRegistryTableProvider
    {
        public string CreateScript()
        {
            return DatabaseRegistryScripts.CreateDatabaseRegistry;
        }

        public string TableExistsSql()
        {
            return "select 1 from sqlite_master where type='table' AND name='Registry'";
        }

        public string CreateSql()
        {
            return "insert into Registry(RegistryKey, Value, Timestamp, UpdatedUtcTime) values(@RegistryKey, @Value, @Timestamp, @UpdatedUtcTime)";
        }

        public string UpdateSql()
        {
            // Update and delete match @CurrentTimestamp as well as the key. A row changed since
            // the caller read it is left alone, and the statement affects zero rows.
            return "update Registry set Value = @Value, Timestamp = @Timestamp, UpdatedUtcTime = @UpdatedUtcTime where RegistryKey = @RegistryKey and Timestamp = @CurrentTimestamp";
        }

        public string DeleteSql()
        {
            return "delete from Registry where RegistryKey = @RegistryKey and Timestamp = @CurrentTimestamp";
        }

        public string GetByKeySql()
        {
            return "select RegistryKey, Value, Timestamp, UpdatedUtcTime from Registry where RegistryKey = @RegistryKey";
        }

        public string GetByKeyStartSql()
        {
            // @RegistryKeyStart is used as is with LIKE, so the caller's value must carry the
            // wildcard, for example "Settings.%".
            return "select RegistryKey, Value, Timestamp, UpdatedUtcTime from Registry where RegistryKey like @RegistryKeyStart";
        }
    }
}
