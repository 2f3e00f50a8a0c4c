/*
 * Brings every registered database to a usable state. The public InitializeAsync runs one
 * initialization pass; if the pass fails or throws, it unlocks whatever it locked and then either
 * gives up or waits and retries. A pass groups updaters by provider database key and creates any
 * missing database. For an existing database it checks for errors, locks each updater's database
 * and upgrades through one shared temporary backup, which is switched in after every updater of
 * that provider succeeds. Each successful lock is recorded in a list that UnlockAllDatabases
 * drains, so UninitializeAsync or a failed pass releases them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using JetBrains.Annotations;

namespace Shared.Storage.DatabaseInitialization
{
    public class DatabaseInitializer
    {
        private readonly IDatabaseUpdater[] _updaters;
        private readonly IDatabaseUpdateNotifier _databaseUpdateNotifier;
        /// <summary>
        /// Updaters whose lock call returned true, in lock order. UnlockAllDatabases removes each
        /// entry after processing it, whether or not the unlock itself threw.
        /// </summary>
        private readonly List<IDatabaseUpdater> _updatersWithLockedDatabase;

        public DatabaseInitializer(
            IDatabaseUpdater[] updaters,
            IDatabaseUpdateNotifier databaseUpdateNotifier = null)
        {
            _updaters = updaters;
            _databaseUpdateNotifier = databaseUpdateNotifier;
            _updatersWithLockedDatabase = new List<IDatabaseUpdater>();
        }

        /// <summary>
        /// A null connectionRetryInterval means a single attempt: a failed or throwing pass returns
        /// false after unlocking. With a value such as 30 seconds, the loop logs, waits 30 s and
        /// reruns the whole pass until it succeeds or is cancelled.
        /// </summary>
        public async Task<bool> InitializeAsync(
            [CanBeNull] TimeSpan? connectionRetryInterval,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            while (true)
            {
                try
                {
                    if (await InitializeAsync(cancellationToken).ConfigureAwait(false))
                    {
                        return true;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so that cancellation ends the loop instead of being logged and
                    // retried. Locks taken so far are not released on this path.
                    throw;
                }
                catch (Exception ex)
                {
                    ConsoleWriter.EmptyLine();
                    ConsoleWriter.Error(ex.ToString());
                    ConsoleWriter.EmptyLine();
                }

                // Releases the locks from the failed pass, so the next attempt, or the caller
                // after false, starts with nothing held.
                await UnlockAllDatabases(cancellationToken).ConfigureAwait(false);

                if (!connectionRetryInterval.HasValue)
                {
                    return false;
                }

                ConsoleWriter.Info($"Will retry in {connectionRetryInterval.Value.TotalSeconds} seconds.");
                // Task.Delay with the token throws on cancellation, which ends the retry loop.
                await Task.Delay(connectionRetryInterval.Value, cancellationToken).ConfigureAwait(false);
                ConsoleWriter.Info("Retrying...");
            }
        }

        /// <summary>
        /// retryInterval is not used here; this only releases the locks taken by earlier passes.
        /// </summary>
        public async Task UninitializeAsync(
            [CanBeNull] TimeSpan? retryInterval,
            CancellationToken cancellationToken)
        {
            await UnlockAllDatabases(cancellationToken).ConfigureAwait(false);
        }

        private async Task<bool> InitializeAsync(
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Maps one representative provider per DatabaseKey to that key's updaters, keeping
            // only the first updater for each DatabaseName. For example, updaters A(key K, name
            // "x"), B(K, "x") and C(K, "y") yield one entry whose key is A's provider and whose
            // value is [A, C].
            var databaseUpdatersByProvider = _updaters
                // ReSharper disable once ReplaceWithSimpleKeySelector
                .GroupBy(i => i.Provider.DatabaseKey)
                .ToDictionary(
                    g => g.First().Provider,
                    g => g
                        .GroupBy(u => u.DatabaseName)
                        .Select(g1 => g1.First())
                        .ToArray());

            var updaterProvidersWithNewlyCreatedDatabases = new HashSet<IDatabaseUpdaterProvider>();
            foreach (var providerUpdaters in databaseUpdatersByProvider)
            {
                ConsoleWriter.Info($"Connecting to database '{providerUpdaters.Key.DatabaseName}'...");
                if (providerUpdaters.Key.DatabaseExists())
                {
                    // One backup per provider. The first updater needing an upgrade creates it,
                    // and later updaters of the same provider reuse it, so all their upgrades land
                    // in the same copy.
                    IDatabaseUpdaterProvider backup = null;

                    foreach (var updater in providerUpdaters.Value)
                    {
                        if (HasErrors(updater))
                        {
                            return false;
                        }

                        if (!await LockDatabaseAsync(updater, cancellationToken).ConfigureAwait(false))
                        {
                            return false;
                        }

                        var checkResult = updater.CheckDatabaseVersion(updater.Provider);
                        switch (checkResult)
                        {
                            case Sql.DatabaseVersionCheckResult.UpgradeNotNeeded:
                                // If an earlier updater already upgraded into the backup, last-use
                                // is written to the backup rather than the live database, so the
                                // change survives the switch.
                                await updater.SetLastUseAsync(backup ?? updater.Provider, cancellationToken).ConfigureAwait(false);
                                break;

                            case Sql.DatabaseVersionCheckResult.UpgradeNeeded:
                                _databaseUpdateNotifier?.UpgradeStarted();
                                if (backup == null)
                                {
                                    backup = updater.Provider.CreateTemporaryDatabaseBackup();
                                }

                                await updater.EnsureDatabaseUpdatedAsync(backup, cancellationToken).ConfigureAwait(false);
                                break;

                            case Sql.DatabaseVersionCheckResult.IncompatibleVersion:
                                ConsoleWriter.Error(
                                    $"Database '{updater.DatabaseName}' has invalid database version. " +
                                    "Please use the latest version of ManicTime Server to connect to this database.");
                                return false;

                            default:
                                throw new ArgumentOutOfRangeException(nameof(checkResult), checkResult, "Invalid check result.");
                        }
                    }
                    
                    // Reached only when every updater of this provider passed; any early return
                    // false leaves the backup unswitched.
                    if (backup != null)
                    {
                        providerUpdaters.Key.SwitchDatabaseWithTemporaryBackup(backup);
                    }

                    backup = null;
                }
                else
                {
                    ConsoleWriter.Info("Database does not exist. Creating...", ConsoleLineEnding.Before);
                    providerUpdaters.Key.CreateDatabase();
                    ConsoleWriter.Info(" created.");
                    updaterProvidersWithNewlyCreatedDatabases.Add(providerUpdaters.Key);

                    foreach (var updater in providerUpdaters.Value)
                    {
                        if (!await LockDatabaseAsync(updater, cancellationToken).ConfigureAwait(false))
                        {
                            return false;
                        }

                        // A new database is updated directly on the live provider, with no error
                        // check, no version check and no backup. Passing CancellationToken.None
                        // means the token cannot interrupt this update.
                        await updater.EnsureDatabaseUpdatedAsync(updater.Provider, CancellationToken.None).ConfigureAwait(false);
                    }
                }
            }

            _databaseUpdateNotifier?.DatabaseInitializationCompleted();
            return true;
        }

        /// <summary>
        /// A null from CheckDatabaseForErrors means no errors. Any other string is logged and makes
        /// the pass return false before locking.
        /// </summary>
        private bool HasErrors(IDatabaseUpdater updater)
        {
            string error = updater.Provider.CheckDatabaseForErrors();
            if (error == null)
            {
                return false;
            }

            ConsoleWriter.Error(error);
            return true;
        }

        /// <summary>
        /// Makes up to four attempts, pausing 3 seconds before attempts 2 to 4, which logs "Retry
        /// 1/3" through "Retry 3/3". A false result or an exception thrown by the updater's lock
        /// call counts as a failed attempt. Only a true result records the updater for later
        /// unlocking.
        /// </summary>
        private async Task<bool> LockDatabaseAsync(IDatabaseUpdater updater, CancellationToken cancellationToken)
        {
            const int MaxTryCount = 4;
            for (int i = 0; i < MaxTryCount; i++)
            {
                if (i > 0)
                {
                    int delayMilliseconds = 3000;
                    ConsoleWriter.Info($"Retry {i}/{MaxTryCount - 1} in {delayMilliseconds / 1000} seconds...");
                    await Task.Delay(delayMilliseconds, cancellationToken).ConfigureAwait(false);
                }

                try
                {
                    ConsoleWriter.Info(
                        $"Locking database '{updater.DatabaseName}'...",
                        ConsoleLineEnding.Before);

                    if (await updater.LockDatabaseAsync(cancellationToken).ConfigureAwait(false))
                    {
                        ConsoleWriter.Info(" locked.");
                        _updatersWithLockedDatabase.Add(updater);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    ConsoleWriter.Error(ex.ToString());
                }
            }

            return false;
        }

        private async Task UnlockAllDatabases(CancellationToken cancellationToken)
        {
            // Iterates over a copy because the loop body removes entries from the list.
            foreach (var updater in _updatersWithLockedDatabase.ToArray())
            {
                // A cancellation here leaves the remaining updaters in the list for a later call.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    ConsoleWriter.Info($"Unlocking database '{updater.DatabaseName}'...", ConsoleLineEnding.Before);
                    // Closes the connection pool first and then releases the lock. A throw in
                    // either step skips to the log.
                    await updater.Provider.CloseConnectionPoolAsync(cancellationToken).ConfigureAwait(false);
                    await updater.UnlockDatabaseAsync(cancellationToken).ConfigureAwait(false);
                    ConsoleWriter.Info(" unlocked.");
                }
                catch (Exception ex)
                {
                    ConsoleWriter.Error(ex.ToString());
                }

                // Removed even when unlocking failed, so a later call does not retry that unlock.
                _updatersWithLockedDatabase.Remove(updater);
            }
        }
    }
}
