/*
 * Applies one schema version step defined by SQL scripts. Upgrade runs the main script, then the
 * patch script, then the optional callback, and finally records Version through the supplied
 * delegate, returning the row it produces. Both scripts require a transactional queryable and run
 * synchronously by waiting on the async execution. Patch is virtual and can run on its own;
 * ContainsPatch tells callers whether a patch script exists.
 */
using System;
using System.Threading;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    public class SqlScriptDatabaseVersionUpdater : ISqlDatabaseVersionUpdater
    {
        private readonly string _script;
        private readonly string _patchScript;
        private readonly Action<IDatabaseQueryable, DatabaseRegistryTable> _afterUpgradeAction;

        public Version Version { get; }

        public bool ContainsPatch { get; }

        public SqlScriptDatabaseVersionUpdater(Version version, string script, string patchScript = null, Action<IDatabaseQueryable, DatabaseRegistryTable> afterUpgradeAction = null)
        {
            Version = version;
            _script = script;
            _patchScript = patchScript;
            _afterUpgradeAction = afterUpgradeAction;
            // True for any non-null, non-empty patch script; a whitespace-only script counts as
            // present.
            ContainsPatch = !String.IsNullOrEmpty(patchScript);
        }

        public DatabaseVersionRow Upgrade(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName, DatabaseVersionRow latestVersionRow, SetDatabaseVersion setDatabaseVersion)
        {
            // Checked before any script runs, so a non-transactional queryable gets no statements
            // executed.
            if (!(queryable is IDatabaseTransaction))
            {
                throw new ArgumentException("Queryable must be transactional.");
            }

            if (!String.IsNullOrEmpty(_script))
            {
                // Wait blocks until the script finishes, and a script failure surfaces as an
                // AggregateException that stops the remaining steps.
                queryable.ExecuteScriptAsync(_script, CancellationToken.None).Wait();
            }

            Patch(queryable, databaseName);
            _afterUpgradeAction?.Invoke(queryable, registryTable);
            // The version is recorded only after the scripts and callback complete, so an earlier
            // exception leaves it unrecorded.
            return setDatabaseVersion(queryable, databaseName, Version, null, null);
        }

        public virtual void Patch(IDatabaseQueryable queryable, string databaseName)
        {
            if (!(queryable is IDatabaseTransaction))
            {
                throw new ArgumentException("Queryable must be transactional.");
            }

            if (!String.IsNullOrEmpty(_patchScript))
            {
                queryable.ExecuteScriptAsync(_patchScript, CancellationToken.None).Wait();
            }
        }
    }
}
