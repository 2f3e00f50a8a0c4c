/*
 * Keeps one logical database's schema version, last-use record and process lock in registry rows
 * of a possibly shared physical database. LockDatabaseAsync must run first: it takes a snapshot of
 * the latest version row and last-use row into _databaseInfo, creates the registry if it is
 * missing, writes or confirms a lock row naming this process, and sets the _databaseLocked flag.
 * CheckDatabaseVersion and EnsureDatabaseUpdatedAsync require that flag and reuse the snapshot.
 * The upgrade runs the provider's chosen upgraders in one update transaction, writing a version
 * row per upgrade and a last-use row per step. UnlockDatabaseAsync deletes the lock row only when
 * it names this process, and then clears the flag.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.SystemInformation;
using ManicTime.Storage;
using Newtonsoft.Json;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.Databases;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    /// <summary>
    /// Versions, upgrades and locks one named logical database through registry rows. Version
    /// checks and upgrades throw unless LockDatabaseAsync succeeded first.
    /// </summary>
    public class SqlDatabaseUpdater : IDatabaseUpdater
    {
        /// <summary>
        /// Reads and writes version and last-use rows. Every call in this class passes the registry
        /// table along with it.
        /// </summary>
        private readonly DatabaseVersionTable _databaseVersionTable;
        private readonly DatabaseRegistryTable _databaseRegistryTable;
        private readonly IDatabaseLockCurrentProcessNameProvider _lockCurrentProcessNameProvider;
        /// <summary>
        /// The last entry is treated as the supported version in the check log, the last-use tag
        /// and the info log. With an empty array, Last() throws, so at least one upgrader is
        /// needed.
        /// </summary>
        private readonly ISqlDatabaseVersionUpdater[] _updaters;
        /// <summary>
        /// Null until the first lock attempt and replaced on each one. It reflects the live
        /// database as read at lock time, not writes made later in this run.
        /// </summary>
        private SqlDatabaseInfo _databaseInfo;
        private readonly string _lockRegistryKey;
        /// <summary>
        /// Set only once a lock row is confirmed or written. Cleared by unlock even when no row was
        /// found.
        /// </summary>
        private bool _databaseLocked;

        /// <summary>
        /// Created once in the constructor. DatabaseInitializer groups updaters by this provider's
        /// DatabaseKey.
        /// </summary>
        public IDatabaseUpdaterProvider Provider { get; }

        public string DatabaseName { get; }

        public SqlDatabaseUpdater(
            ISqlDatabaseUpdaterProviderFactory providerFactory,
            DatabaseVersionTable databaseVersionTable,
            DatabaseRegistryTable databaseRegistryTable,
            IDatabaseLockCurrentProcessNameProvider lockCurrentProcessNameProvider,
            SqlConnectionInfo connectionInfo,
            string databaseName,
            params ISqlDatabaseVersionUpdater[] updaters)
        {
            _databaseVersionTable = databaseVersionTable;
            _databaseRegistryTable = databaseRegistryTable;
            _lockCurrentProcessNameProvider = lockCurrentProcessNameProvider;
            DatabaseName = databaseName;
            _updaters = updaters;
            Provider = providerFactory.Create(connectionInfo);
            // Each logical database has its own lock key, so several updaters can share one
            // physical database.
            _lockRegistryKey = $"Database/{databaseName}/Lock";
        }

        public DatabaseVersionCheckResult CheckDatabaseVersion(IDatabaseUpdaterProvider provider)
        {
            // The database info read during locking is reused here, so a lock is required before
            // checking.
            AssertDatabaseLocked();
            // A missing row prints as empty, so a fresh registry shows "Current version: ;".
            ConsoleWriter.Info(
                $"Current version: {_databaseInfo.LatestVersionRow?.Version}; " +
                $"Supported version: {_updaters.Last().Version}; " +
                $"Last use version: {_databaseInfo.LastUseRow?.Details.DatabaseVersion}");
            // The decision is left to the provider, which gets both snapshot rows and the full
            // upgrader list.
            return provider.CheckDatabaseVersion(_databaseInfo.LatestVersionRow, _databaseInfo.LastUseRow, _updaters);
        }

        public async Task EnsureDatabaseUpdatedAsync(IDatabaseUpdaterProvider provider, CancellationToken cancellationToken)
        {
            AssertDatabaseLocked();
            // Versions are read from the live database snapshot, but the scripts run against the
            // given provider, which may be the backup.
            var upgraders = provider.GetUpgraders(_databaseInfo.LatestVersionRow, _databaseInfo.LastUseRow, _updaters);
            // With no upgraders, no transaction is opened and nothing is written, not even last
            // use.
            if (upgraders.Any())
            {
                // Every write of this run goes through this one queryable. The finally block
                // disposes it whether or not the commit was reached.
                var queryable = provider.StartUpdate();
                try
                {
                    // These locals advance as steps run: Upgrade returns the new version row, and
                    // each last-use write returns the new last-use row, whose timestamp the next
                    // write passes on. For example, a database at version 3 with upgraders 4 and 5
                    // compares 4 > 3, gets row 4, then compares 5 > 4.
                    var latestVersionRow = _databaseInfo.LatestVersionRow;
                    var lastUseRow = _databaseInfo.LastUseRow;
                    // Steps run in the order GetUpgraders returns them, and each comparison uses
                    // the row produced by the step before.
                    foreach (var upgrader in upgraders)
                    {
                        // Versions above the stored one are upgraded. Versions already applied
                        // only run their patch script, if there is one.
                        if (latestVersionRow == null || upgrader.Version > latestVersionRow.Version)
                        {
                            try
                            {
                                ConsoleWriter.Info(
                                    $"Upgrading database to version {upgrader.Version}...",
                                    ConsoleLineEnding.Before);
                                // The callback blocks on the async version write, because Upgrade
                                // is synchronous.
                                latestVersionRow = upgrader.Upgrade(
                                    queryable,
                                    _databaseRegistryTable,
                                    DatabaseName,
                                    latestVersionRow,
                                    (queryableUsed, databaseName, version, details, currentTimestamp) =>
                                        _databaseVersionTable
                                            .SetAsync(
                                                queryableUsed,
                                                _databaseRegistryTable,
                                                databaseName,
                                                version,
                                                details,
                                                currentTimestamp,
                                                cancellationToken)
                                            .Result);
                            }
                            catch (Exception ex)
                            {
                                // Wrapping names the failing version and keeps the original
                                // exception as inner. The throw also skips CommitUpdate.
                                throw new InvalidOperationException(
                                    $"Error upgrading database to version {upgrader.Version}",
                                    ex);
                            }
                        }
                        else if (upgrader.ContainsPatch)
                        {
                            try
                            {
                                ConsoleWriter.Info(
                                    $"Patching database version {upgrader.Version}...",
                                    ConsoleLineEnding.Before);
                                // The patch runs inside the same uncommitted transaction as the
                                // upgrades.
                                upgrader.Patch(queryable, DatabaseName);
                            }
                            catch (Exception ex)
                            {
                                throw new InvalidOperationException(
                                    $"Error patching database version {upgrader.Version}",
                                    ex);
                            }
                        }

                        ConsoleWriter.Info(" complete.");
                        // Last use is written after every step, tagged with that step's version,
                        // so after the final step it carries the highest version applied.
                        lastUseRow = await SetLastUseAsync(queryable, upgrader.Version, lastUseRow?.Timestamp, cancellationToken);
                    }

                    // All upgrades commit together. A throw skips the commit and the transaction
                    // is disposed without it.
                    provider.CommitUpdate(queryable);
                }
                finally
                {
                    (queryable as IDisposable)?.Dispose();
                }
            }
        }

        /// <summary>
        /// The row is written through the given provider, which may be the upgrade backup, and
        /// tagged with the latest supported version.
        /// </summary>
        public async Task SetLastUseAsync(IDatabaseUpdaterProvider provider, CancellationToken cancellationToken)
        {
            // The connection is opened on the given provider, so when a backup exists, last use is
            // both read from it and written to it.
            using (var connection = provider.OpenConnection())
            {
                // The registry is read fresh here rather than taken from _databaseInfo, so the
                // timestamp passed on is the target database's current one.
                var databaseInfo = GetDatabaseInfo(connection);
                await SetLastUseAsync(connection, _updaters.Last().Version, databaseInfo.LastUseRow?.Timestamp, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns false only when a running process matching the stored lock holds it. Exceptions
        /// from reading or writing propagate, and DatabaseInitializer counts them as a failed
        /// attempt.
        /// </summary>
        public async Task<bool> LockDatabaseAsync(CancellationToken cancellationToken)
        {
            // Refreshes the version info on every lock attempt. A database without a registry gets
            // one first, so the lock row can be stored.
            CreateDatabaseInfo(Provider);
            if (!_databaseInfo.IsVersionTableInitialized)
            {
                // The registry is created and committed in its own transaction before the lock row
                // is read or written.
                InitializeRegistry(Provider, DatabaseName);
            }

            using (var connection = Provider.OpenConnection())
            {
                // registryEntry can exist while existingLock is null, when the stored value is
                // null.
                GetLock(connection, out var registryEntry, out var existingLock);
                // Disposed at the end of the using block, after the lock row is written.
                using var currentProcess = Process.GetCurrentProcess();

                // A lock already held by this process is accepted as-is. Another holder's lock is
                // taken over only if no running process matches its id and its name, either the
                // process's own name or the name this program holds its locks under. Every process
                // is checked and disposed.
                if (existingLock == null || !LockBelongsToProcess(existingLock, currentProcess, () => _lockCurrentProcessNameProvider?.GetCurrentProcessName()))
                {
                    // The count goes through every process, and each one is disposed inside the
                    // lambda. A process counts when its id matches and either its own name or the
                    // provider's name matches.
                    if (existingLock == null || Process.GetProcesses().Count(p =>
                        {
                            using (p)
                                return LockBelongsToProcess(existingLock, p) ||
                                       LockBelongsToProcess(existingLock, p, () => _lockCurrentProcessNameProvider?.GetCurrentProcessName());
                        }) == 0)
                    {
                        // A stale lock is logged only when there was one to replace.
                        if (existingLock != null)
                        {
                            ApplicationLog.WriteInfo(
                                $"Database lock for database '{DatabaseName}' found, " +
                                $"but process is not running: " +
                                $"{existingLock.ProcessName} ({existingLock.ProcessId})");
                        }

                        // The provider's name is preferred over the real process name, so this
                        // process's later ownership checks, which use the same provider, match
                        // what was stored.
                        var databaseLockDto = new DatabaseLockDto
                        {
                            ProcessId = currentProcess.Id,
                            ProcessName = _lockCurrentProcessNameProvider?.GetCurrentProcessName() ?? currentProcess.ProcessName,
                        };
                        // The existing row's timestamp is passed along, presumably so a concurrent
                        // change is noticed.
                        await _databaseRegistryTable.SetAsync(
                            connection,
                            _lockRegistryKey,
                            JsonConvert.SerializeObject(databaseLockDto, JsonSettings.Default),
                            registryEntry?.Timestamp,
                            cancellationToken).ConfigureAwait(false);
                        ApplicationLog.WriteInfo($"Database '{DatabaseName}' locked.");
                    }
                    else
                    {
                        // The connection is disposed on return and _databaseLocked keeps its
                        // earlier value.
                        ConsoleWriter.Error(
                            $"Cannot acquire lock for database '{DatabaseName}'. Database is locked by process " +
                            $"{existingLock.ProcessName} ({existingLock.ProcessId}).");
                        return false;
                    }
                }
            }

            // Reached both when the lock already belonged to this process and when it was just
            // written.
            _databaseLocked = true;
            return true;
        }

        public async Task UnlockDatabaseAsync(CancellationToken cancellationToken)
        {
            using (var connection = Provider.OpenConnection())
            {
                GetLock(connection, out var registryEntry, out var databaseLock);
                // A missing row is only logged, and the flag below is still cleared.
                if (registryEntry == null)
                {
                    ApplicationLog.WriteInfo($"Lock not found for database '{DatabaseName}'.");
                }
                else
                {
                    // Refuses to delete a lock owned by another process, and throws instead.
                    using var currentProcess = Process.GetCurrentProcess();
                    // An entry whose value is null gives a null lock, which never matches, so that
                    // case throws too.
                    if (!LockBelongsToProcess(databaseLock, currentProcess, () => _lockCurrentProcessNameProvider?.GetCurrentProcessName()))
                    {
                        throw new InvalidOperationException(
                            $"Lock found for database '{DatabaseName}' but belongs to another process: " +
                            $"{databaseLock?.ProcessName} ({databaseLock?.ProcessId})");
                    }

                    // The row's own timestamp is passed with the delete.
                    await _databaseRegistryTable.DeleteAsync(connection, _lockRegistryKey, registryEntry.Timestamp, cancellationToken).ConfigureAwait(false);
                }
            }

            // Not reached when the ownership check throws, so the flag then stays set.
            _databaseLocked = false;
        }

        private async Task<DatabaseLastUseRow> SetLastUseAsync(
            IDatabaseQueryable queryable,
            Version databaseVersion,
            RandomSequence currentTimestamp,
            CancellationToken cancellationToken)
        {
            // The details record the database version along with the application name and version
            // from SystemInfo.
            var details = new DatabaseLastUseDetails(
                databaseVersion.ToString(),
                SystemInfo.Current.ApplicationName,
                SystemInfo.Current.ApplicationVersion.ToString());
            return await _databaseVersionTable
                .SetLastUseAsync(queryable, _databaseRegistryTable, DatabaseName, details, currentTimestamp, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Runs in its own transaction, separate from any upgrade transaction, and blocks until the
        /// registry is initialized.
        /// </summary>
        private void InitializeRegistry(IDatabaseUpdaterProvider provider, string databaseName)
        {
            var queryable = provider.StartUpdate();
            try
            {
                _databaseRegistryTable.InitializeAsync(queryable, CancellationToken.None).Wait();
                provider.CommitUpdate(queryable);
            }
            finally
            {
                (queryable as IDisposable)?.Dispose();
            }
            ApplicationLog.WriteInfo("Registry initialized for database '{0}'.", databaseName);
        }

        /// <summary>
        /// Overwrites the shared snapshot, which later checks and upgrades read.
        /// </summary>
        private void CreateDatabaseInfo(IDatabaseUpdaterProvider provider)
        {
            using (var queryable = provider.OpenConnection())
            {
                _databaseInfo = GetDatabaseInfo(queryable);
            }

            ApplicationLog.WriteInfo(
                $"Database '{DatabaseName}': " +
                $"Required version: {_updaters.Last().Version}; " +
                $"Actual version: {_databaseInfo.LatestVersionRow?.Version}; " +
                $"Last use: {_databaseInfo.LastUseRow?.Details}");
        }

        private SqlDatabaseInfo GetDatabaseInfo(IDatabaseQueryable queryable)
        {
            // An uninitialized registry means there are no version rows yet, which callers treat
            // as a fresh database.
            if (!_databaseRegistryTable.IsInitializedAsync(queryable, CancellationToken.None).Result)
            {
                // The false flag is what makes LockDatabaseAsync create the registry.
                return new SqlDatabaseInfo(false, null, null);
            }

            // Either row may be null when no matching row exists for this database name.
            var latestVersionRow = _databaseVersionTable.GetLatest(queryable, _databaseRegistryTable, DatabaseName);
            var lastUseRow = _databaseVersionTable.GetLastUse(queryable, _databaseRegistryTable, DatabaseName);
            return new SqlDatabaseInfo(true, latestVersionRow, lastUseRow);
        }

        private void AssertDatabaseLocked()
        {
            // Guards every method that reads _databaseInfo as a locked snapshot.
            if (!_databaseLocked)
            {
                throw new InvalidOperationException($"Database '{DatabaseName}' must be locked.");
            }
        }

        /// <summary>
        /// When getProcessName is given and returns a non-null name, that name replaces the
        /// process's own. For example, a lock {ProcessId 42, ProcessName "svc"} matches process 42
        /// named "SVC".
        /// </summary>
        private bool LockBelongsToProcess(
            DatabaseLockDto databaseLock,
            Process process,
            Func<string> getProcessName = null)
        {
            try
            {
                // Name comparison ignores case. A process that exits or is inaccessible while
                // being read throws here, and that counts as no match.
                return process.Id == databaseLock?.ProcessId &&
                       string.Equals(
                           getProcessName?.Invoke() ?? process.ProcessName,
                           databaseLock.ProcessName,
                           StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // The failure is logged and treated as a non-match, so during takeover checks an
                // unreadable process does not block the lock.
                ApplicationLog.WriteError(ex);
                return false;
            }
        }

        private void GetLock(IDatabaseQueryable queryable, out DatabaseRegistryEntry lockRegistryEntry, out DatabaseLockDto lockDto)
        {
            // Both outputs are null when no row exists under this database's lock key.
            lockRegistryEntry = _databaseRegistryTable.GetByKey(queryable, _lockRegistryKey);
            // An entry with a null value is treated as no lock, but its entry is still returned
            // for the timestamp.
            lockDto = lockRegistryEntry?.Value == null ? null : JsonConvert.DeserializeObject<DatabaseLockDto>(lockRegistryEntry.Value);
        }

        /// <summary>
        /// An immutable snapshot, replaced as a whole on each lock attempt.
        /// </summary>
        private class SqlDatabaseInfo
        {
            public bool IsVersionTableInitialized { get; }

            public DatabaseVersionRow LatestVersionRow { get; }

            public DatabaseLastUseRow LastUseRow { get; }

            public SqlDatabaseInfo(bool isVersionTableInitialized, DatabaseVersionRow latestVersionRow, DatabaseLastUseRow lastUseRow)
            {
                IsVersionTableInitialized = isVersionTableInitialized;
                LatestVersionRow = latestVersionRow;
                LastUseRow = lastUseRow;
            }
        }
    }
}
