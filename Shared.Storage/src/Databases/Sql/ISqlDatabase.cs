using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases.Sql
{
    public interface ISqlDatabase
    {
        Task<IDatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken);

        Task<IDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Holds back transactions until the returned token is disposed.
        /// </summary>
        Task<IDisposable> LockForLongRunningQueryAsync(TimeSpan timeout, CancellationToken cancellationToken);
    }
}
