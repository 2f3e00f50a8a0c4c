/*
 * Keeps named integer counters in the Sequence table: reading, setting, reserving a block and
 * deleting a counter. Every method runs a single statement on the queryable it is given, so the
 * transaction scope belongs to the caller.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Sequences;

namespace Shared.Storage.PostgreSql
{
    /// <summary>
    /// Named counters in the Sequence table (Name, Value), one row per name. Reserving a block
    /// is one statement, so concurrent callers always get distinct blocks.
    /// </summary>
    public class PostgreSqlSequence : ISqlSequence
    {
        public async Task<int?> GetCurrentValueAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken)
        {
            return (await queryable.ExecuteScalarAsync("select Value from Sequence where Name = @Name", new[] { DbQueryParameter.Create("Name", name) }, cancellationToken).ConfigureAwait(false)).AsNullableInt32();
        }

        public Task SetCurrentValueAsync(IDatabaseQueryable queryable, string name, int value, bool immediateCommit, CancellationToken cancellationToken)
        {
            // An upsert that creates the row or overwrites its value; immediateCommit is not used
            // here.
            return queryable.ExecuteNonQueryAsync("insert into Sequence(Name, Value) values(@Name, @Value) on conflict (Name) do update set Value = @Value",
                new[] { DbQueryParameter.Create("Name", name), DbQueryParameter.Create("Value", value) }, cancellationToken);
        }

        /// <summary>
        /// Reserves count values and returns the first; a new sequence starts at 1.
        /// </summary>
        public async Task<int> GetNextValueAsync(IDatabaseQueryable transaction, string sequenceName, int count, bool lockRecord, CancellationToken cancellationToken)
        {
            // The upsert returns the block's last value: a new name stores count, and an existing
            // one adds count to its old value.
            var last = await transaction.ExecuteScalarAsync(
                "insert into Sequence(Name, Value) values(@Name, @Count) on conflict (Name) do update set Value = Sequence.Value + @Count returning Value",
                new[] { DbQueryParameter.Create("Name", sequenceName), DbQueryParameter.Create("Count", count) }, cancellationToken).ConfigureAwait(false);
            // Turns the last reserved value into the first. For example, with old value 10 and
            // count 5, Value becomes 15 and 11 is returned, reserving 11 to 15. A new sequence
            // with count 5 stores 5 and returns 1.
            return last.AsInt32() - count + 1;
        }

        public async Task<bool> DeleteAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken)
        {
            // True only when exactly one row was removed, so an absent name gives false.
            return await queryable.ExecuteNonQueryAsync("delete from Sequence where Name = @Name", new[] { DbQueryParameter.Create("Name", name) }, cancellationToken).ConfigureAwait(false) == 1;
        }
    }
}
