/*
 * Keeps named integer counters in a Sequence table through whatever queryable the caller passes,
 * so the caller's connection or transaction decides when changes commit. GetNextValueAsync
 * reserves a block of values in one statement by raising the stored value, which is the last value
 * handed out.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Sequences;

namespace Shared.Storage.MsSql
{
	/// <summary>
	/// Named counters in the Sequence table (Name, Value), one row per name. The row is locked by
	/// the update until the transaction ends, so concurrent callers get distinct blocks.
	/// </summary>
	public class MsSqlSequence : ISqlSequence
	{
		public async Task<int?> GetCurrentValueAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken)
		{
			return (await queryable.ExecuteScalarAsync("select Value from Sequence where Name = @Name", new[] { DbQueryParameter.Create("Name", name) }, cancellationToken).ConfigureAwait(false)).AsNullableInt32();
		}

		public async Task SetCurrentValueAsync(IDatabaseQueryable queryable, string name, int value, bool immediateCommit, CancellationToken cancellationToken)
		{
			var parameters = new[] { DbQueryParameter.Create("Name", name), DbQueryParameter.Create("Value", value) };
			// The update runs first. If it affects no rows, the name is new, so the row is
			// inserted with the same parameters.
			if (await queryable.ExecuteNonQueryAsync("update Sequence set Value = @Value where Name = @Name", parameters, cancellationToken).ConfigureAwait(false) == 0)
				await queryable.ExecuteNonQueryAsync("insert into Sequence(Name, Value) values(@Name, @Value)", parameters, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Reserves count values and returns the first; a new sequence starts at 1.
		/// </summary>
		public async Task<int> GetNextValueAsync(IDatabaseQueryable transaction, string sequenceName, int count, bool lockRecord, CancellationToken cancellationToken)
		{
			var parameters = new[] { DbQueryParameter.Create("Name", sequenceName), DbQueryParameter.Create("Count", count) };
			// The output clause returns the raised value. For example, a stored 10 with count 5
			// becomes 15, and 15 - 5 + 1 returns 11, reserving 11 to 15.
			var last = await transaction.ExecuteScalarAsync("update Sequence with (updlock, holdlock) set Value = Value + @Count output inserted.Value where Name = @Name", parameters, cancellationToken).ConfigureAwait(false);
			if (last != null)
				return last.AsInt32() - count + 1;
			// No row came back, so the sequence is new. Storing count as the last value makes this
			// first block 1 to count.
			await transaction.ExecuteNonQueryAsync("insert into Sequence(Name, Value) values(@Name, @Count)", parameters, cancellationToken).ConfigureAwait(false);
			return 1;
		}

		public async Task<bool> DeleteAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken)
		{
			// True only when exactly one row went, so an unknown name gives false.
			return await queryable.ExecuteNonQueryAsync("delete from Sequence where Name = @Name", new[] { DbQueryParameter.Create("Name", name) }, cancellationToken).ConfigureAwait(false) == 1;
		}
	}
}
