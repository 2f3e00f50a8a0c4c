using System;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseVersioning;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    /// <summary>
    /// One schema version. Upgrade brings the database to it and records it; Patch re-runs fixes
    /// on a database already at it.
    /// </summary>
    public interface ISqlDatabaseVersionUpdater
    {
        Version Version { get; }

        bool ContainsPatch { get; }

        DatabaseVersionRow Upgrade(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName, DatabaseVersionRow latestVersionRow, SetDatabaseVersion setDatabaseVersion);

        void Patch(IDatabaseQueryable queryable, string databaseName);
    }
}
