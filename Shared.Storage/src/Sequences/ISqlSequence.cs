using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;

namespace Shared.Storage.Sequences
{
    /// <summary>
    /// Named counters stored in the database.
    /// </summary>
    public interface ISqlSequence
    {
        Task<int?> GetCurrentValueAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken);

        Task SetCurrentValueAsync(IDatabaseQueryable queryable, string name, int value, bool immediateCommit, CancellationToken cancellationToken);

        /// <summary>
        /// Reserves count values and returns the first of them.
        /// </summary>
        Task<int> GetNextValueAsync(IDatabaseQueryable transaction, string sequenceName, int count, bool lockRecord, CancellationToken cancellationToken);

        Task<bool> DeleteAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken);
    }
}
