using System;
using Oblatix.ManicTime.Shared;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.Databases.Sql
{
    public static class SqlGlobalAppSettingsSnapshotExtensions
    {
        /// <summary>
        /// The connection string from settings of a database on a database server
        /// (databases.&lt;name&gt;.&lt;type&gt;.connectionString); the reports database defaults to
        /// the core database.
        /// </summary>
        public static SqlConnectionInfo GetServerConnectionInfo(this IGlobalAppSettingsSnapshot settings, string databaseName, string databaseType)
        {
            var connectionString = settings.GetConnectionString(databaseName, databaseType) ?? settings.GetConnectionString("Core", databaseType)
                ?? throw new InvalidOperationException($"Setting databases.Core.{databaseType}.connectionString is required.");
            return new SqlConnectionInfo(connectionString, null);
        }
    }
}
