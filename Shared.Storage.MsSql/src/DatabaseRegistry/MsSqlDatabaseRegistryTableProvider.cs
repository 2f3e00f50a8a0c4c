/*
 * Supplies the SQL Server statements for a key-value Registry table whose rows carry a Timestamp
 * text that serves as a version.
 */
using Shared.Storage.DatabaseRegistry;

namespace Shared.Storage.MsSql.DatabaseRegistry
{
	public class MsSqlDatabaseRegistryTableProvider : IDatabaseRegistryTableProvider
	{
		public string CreateScript()
		{
			return "create table Registry(RegistryKey nvarchar(400) not null primary key, Value nvarchar(max) null, Timestamp varchar(50) not null, UpdatedUtcTime datetime2 not null)";
		}

		public string TableExistsSql()
		{
			return "select 1 from sys.tables where name = 'Registry' and schema_id = schema_id()";
		}

		public string CreateSql()
		{
			return "insert into Registry(RegistryKey, Value, Timestamp, UpdatedUtcTime) values(@RegistryKey, @Value, @Timestamp, @UpdatedUtcTime)";
		}

		public string UpdateSql()
		{
			// The Timestamp check makes the write conditional. If another writer changed the row
			// after it was read, @CurrentTimestamp no longer matches, no row is affected, and the
			// caller can tell from the count.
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
			// LIKE matches only what the pattern says, so the caller passes the start of the key
			// with a trailing %, e.g. "settings.%".
			return "select RegistryKey, Value, Timestamp, UpdatedUtcTime from Registry where RegistryKey like @RegistryKeyStart";
		}
	}
}
