/*
 * Keeps named integer counters in a Sequence table with Name and Value columns. Every statement
 * runs on the IDatabaseQueryable the caller passes, so any transaction on it covers the work.
 * Setting and advancing both try an update first and insert the row when the update changed
 * nothing. The immediateCommit argument is not used here. Failures in set and next are wrapped in
 * InvalidOperationException with the name and value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Databases;
using Shared.Storage.Sequences;

namespace Shared.Storage.SQLite
{
	public class SQLiteSequence: ISqlSequence
	{
		public async Task<int?> GetCurrentValueAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken)
		{
			return (await queryable.ExecuteScalarAsync("select Value From Sequence where Name = @Name", new[] { DbQueryParameter.Create("Name", name) }, cancellationToken).ConfigureAwait(false)).AsNullableInt32();
		}

		public async Task SetCurrentValueAsync(IDatabaseQueryable queryable, string name, int value, bool immediateCommit, CancellationToken cancellationToken)
		{
			using (Profiler.Task("SQLiteSequence.SetCurrentValue"))
			{
				try
				{
					var queryParameters = new[] { DbQueryParameter.Create("Name", name), DbQueryParameter.Create("Value", value) };
					// Zero affected rows means no row exists for this name, so it is inserted with
					// the same parameters.
					if (await queryable.ExecuteNonQueryAsync("update Sequence set Value = @Value where Name = @Name", queryParameters, cancellationToken).ConfigureAwait(false) == 0)
					{
						await queryable.ExecuteNonQueryAsync("insert into Sequence(Name, Value) values(@Name, @Value)", queryParameters, cancellationToken).ConfigureAwait(false);
					}
				}
				catch (Exception ex)
				{
					throw new InvalidOperationException($"Error updating sequence: {name}, {value}", ex);
				}
			}
		}

		/// <summary>
		/// Reserves a block of incrementBy values and returns the first one. Example: Value is 10
		/// and incrementBy is 5; the update makes it 15, the select reads 15, and it returns 15 - 5
		/// + 1 = 11, reserving 11 to 15. For a new name, the row is inserted with Value =
		/// incrementBy and 1 is returned, reserving 1 to incrementBy.
		/// </summary>
		public virtual async Task<int> GetNextValueAsync(IDatabaseQueryable queryable, string name, int incrementBy, bool immediateCommit, CancellationToken cancellationToken)
		{
			using (Profiler.Task("SQLiteSequence.GetNextValue"))
			{
				try
				{
					if (await queryable.ExecuteNonQueryAsync("update Sequence set Value = Value + @IncrementBy where Name = @Name", new[] { DbQueryParameter.Create("Name", name), DbQueryParameter.Create("IncrementBy", incrementBy) }, cancellationToken).ConfigureAwait(false) == 0)
					{
						await queryable.ExecuteNonQueryAsync("insert into Sequence(Name, Value) values(@Name, @Value)", new[] { DbQueryParameter.Create("Name", name), DbQueryParameter.Create("Value", incrementBy) }, cancellationToken).ConfigureAwait(false);
						return 1;
					}
					else
					{
						return (await queryable.ExecuteScalarAsync("select Value from Sequence where Name = @Name", new[] { DbQueryParameter.Create("Name", name) }, cancellationToken).ConfigureAwait(false)).AsInt32() - incrementBy + 1;
					}
				}
				catch (Exception ex)
				{
					throw new InvalidOperationException($"Error updating sequence: {name}, {incrementBy}", ex);
				}
			}
		}

		public async Task<bool> DeleteAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken)
		{
			// True only when exactly one row was deleted; false when no row existed for the name.
			return await queryable.ExecuteNonQueryAsync("delete from Sequence where Name = @Name", new[] { DbQueryParameter.Create("Name", name) }, cancellationToken).ConfigureAwait(false) == 1;
		}
	}
}
