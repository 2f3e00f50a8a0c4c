using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// Disposing without Commit rolls the transaction back.
    /// </summary>
    public interface IDatabaseTransaction : IDatabaseQueryable, IDisposable
    {
        void Commit();

        /// <summary>
        /// Runs the action once the transaction has committed; never when it rolls back.
        /// </summary>
        void ExecuteAfterCommit(Action action);

        Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken);
    }
}
