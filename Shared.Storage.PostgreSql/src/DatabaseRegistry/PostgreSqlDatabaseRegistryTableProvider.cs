using Shared.Storage.DatabaseRegistry;

namespace Shared.Storage.PostgreSql.DatabaseRegistry
{
    public class PostgreSqlDatabaseRegistryTableProvider : IDatabaseRegistryTableProvider
    {
        public string CreateScript()
        {
            return DatabaseRegistryScripts.CreateDatabaseRegistry;
        }

        public string TableExistsSql()
        {
            // The table name is compared in lower case because PostgreSQL folds unquoted
            // identifiers, so the unquoted Registry is stored as registry; views (table type VIEW,
            // in capitals) are excluded so only a real table counts.
            return "select 1 from information_schema.tables where lower(table_name) = 'registry' and table_type <> 'VIEW'";
        }

        public string CreateSql()
        {
            return "insert into Registry(RegistryKey, Value, Timestamp, UpdatedUtcTime) values(@RegistryKey, @Value, @Timestamp, @UpdatedUtcTime)";
        }

        public string UpdateSql()
        {
            // Optimistic concurrency: the row changes only if its Timestamp still equals
            // @CurrentTimestamp, so a stale writer affects zero rows.
            return "update Registry set Value = @Value, Timestamp = @Timestamp, UpdatedUtcTime = @UpdatedUtcTime where RegistryKey = @RegistryKey and Timestamp = @CurrentTimestamp";
        }

        public string GetByKeySql()
        {
            return "select RegistryKey, Value, Timestamp, UpdatedUtcTime from Registry where RegistryKey = @RegistryKey";
        }

        public string DeleteSql()
        {
            // Deletes only when the caller's @CurrentTimestamp matches, as in UpdateSql.
            return "delete from Registry where RegistryKey = @RegistryKey and Timestamp = @CurrentTimestamp";
        }

        public string GetByKeyStartSql()
        {
            // @RegistryKeyStart is used as a like pattern, so any wildcard it carries is applied
            // as given.
            return "select RegistryKey, Value, Timestamp, UpdatedUtcTime from Registry where RegistryKey like @RegistryKeyStart";
        }
    }
}
