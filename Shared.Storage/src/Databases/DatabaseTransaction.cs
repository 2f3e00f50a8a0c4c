/*
 * Runs queries on one transaction's connection and collects actions to run after Commit. On
 * Dispose it rolls back an uncommitted transaction and hands the connection back through the
 * release callback exactly once.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// A transaction on its own connection. Dispose rolls back what was not committed and hands
    /// the connection back to its source.
    /// </summary>
    public class DatabaseTransaction : DatabaseQueryable, IDatabaseTransaction
    {
        private readonly DbTransaction _transaction;
        private readonly List<Action> _afterCommitActions = new List<Action>();
        private Action<DbConnection> _releaseConnection;
        private bool _committed;

        public DatabaseTransaction(DbTransaction transaction, Action<DbConnection> releaseConnection)
            : base(transaction.Connection, transaction)
        {
            _transaction = transaction;
            _releaseConnection = releaseConnection;
        }

        public void Commit()
        {
            _transaction.Commit();
            // The flag is set only after Commit succeeds, so a failed commit is still rolled back
            // on Dispose.
            _committed = true;
            // Actions run in the order they were added. One that throws stops the rest, but the
            // commit stands. Actions added after Commit never run.
            foreach (var action in _afterCommitActions)
            {
                action();
            }
        }

        public void ExecuteAfterCommit(Action action)
        {
            _afterCommitActions.Add(action);
        }

        public void Dispose()
        {
            // Swapping the callback for null lets only the first Dispose do the work; later or
            // concurrent calls return at once.
            var release = System.Threading.Interlocked.Exchange(ref _releaseConnection, null);
            if (release == null)
                return;
            var connection = Connection;
            try
            {
                if (!_committed)
                {
                    _transaction.Rollback();
                }
                _transaction.Dispose();
            }
            finally
            {
                // Sits in finally so the connection goes back even when rollback or dispose
                // throws.
                release(connection);
            }
        }
    }
}
