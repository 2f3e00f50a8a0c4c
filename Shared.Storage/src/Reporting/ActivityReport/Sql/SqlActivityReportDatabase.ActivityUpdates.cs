/*
 * Reads and writes the activity side of a SQL-backed activity report. It sums seconds per common
 * group and day in batches of report ids, and resolves group keys to common ids from a cache first
 * and the database second. It also applies activity deletes, updates and inserts inside a
 * transaction it is given, assigns ids to new common groups from a sequence, and removes leftover
 * rows through repeated committed transactions. SQL text comes from _activityDatabaseProvider,
 * connections and transactions come from _database, and result rows are turned into activity
 * objects by fixed column positions. Common group changes reach _activityReportCache only through
 * after-commit callbacks.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using ManicTime.Storage;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;
using Shared.Storage.Sequences;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
	public partial class SqlActivityReportDatabase : ActivityReport.IActivityReportDatabase
	{
		#region TotalSecondsByGroupDay
		/// <summary>
		/// Publish keys are first resolved to report ids, and those ids are queried 50 at a time.
		/// For example, 120 ids run three queries of 50, 50 and 20 ids. Rows from all batches are
		/// appended in order without being merged, so the result is a plain concatenation of
		/// per-batch totals.
		/// </summary>
		public async Task<TimelineDayDbView[]> GetTotalSecondsByGroupDayAsync(
			string[] timelinePublishKeys,
			int[] commonGroupIds,
			ReportGroupType reportGroupType,
			Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable,
			ReportQueries.GroupByTime dateType,
			DayOfWeek firstDayOfWeek,
			int[] hoursOfDay,
			int shiftDayStart,
			CancellationToken cancellationToken)
		{
			using (Profiler.Task($"{nameof(SqlActivityReportDatabase)}.GetTotalSecondsByGroupDay"))
			{
				var result = new List<TimelineDayDbView>();
				// An empty id filter returns an empty array without opening a connection, while
				// null is handed on to the SQL builder unchanged.
				if (commonGroupIds != null && !commonGroupIds.Any()) {
					return result.ToArray();
				}

				using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
				{
					var reportIds = await this.GetReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);

					// Item1 holds the per-table hour queries that are baked into the SQL text, and
					// Item2 holds their parameters. Both are built once and reused for every
					// batch, because only the report ids change between batches.
					var queryByTableWithParameters = GetHourQueryByTableWithParameters(hourQueryByTable);

					foreach (var batch in reportIds.Batch(50))
					{
						var enumerable = connection.EnumerateValues(
							sql: _activityDatabaseProvider.GetTotalSecondsByReportDaySql(
								reportIds: batch,
								commonGroupIds: commonGroupIds,
								reportGroupType: (byte) reportGroupType,
								queryByTable: queryByTableWithParameters.Item1,
								dateType: dateType,
								firstDayOfWeek: firstDayOfWeek,
								hoursOfDay: hoursOfDay,
								shiftDayStart: shiftDayStart),
							parameters: queryByTableWithParameters.Item2);

						// Columns are common id, day, total seconds.
						enumerable.Each(r =>
							result.Add(new TimelineDayDbView(
								commonId: r[0].AsInt32(),
								day: new Oblatix.ManicTime.Shared.Date(r[1].AsDateTime()),
								totalSeconds: r[2].AsInt32())));
					}
				}

				return result.ToArray();
			}
		}
		#endregion

		#region GetCommonGroupIds
		/// <summary>
		/// Serves both groups and group lists: the caller supplies the cache lookup, the cache
		/// update and the SQL builder. Keys are deduplicated, and cache hits go straight into the
		/// result. Misses are grouped as key hashes per ReportGroupType for a single query. Keys
		/// that the database does not return are simply absent from the dictionary.
		/// </summary>
		private async Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupIdsOrCommonGroupListIdsAsync(
			IEnumerable<ActivityReportCommonKey> commonKeys,
			Func<ActivityReportCommonKey, int?> getFromCache,
			Action<ActivityReportCommonKey, int> updateCache,
			Func<Dictionary<byte, HashSet<string>>, string> getGroupReportSql,
			CancellationToken cancellationToken)
		{
			var commonIds = new Dictionary<ActivityReportCommonKey, int>();
			var notCachedKeyHashesByGroupType = new Dictionary<byte, HashSet<string>>();

			foreach (var commonKey in commonKeys.Distinct())
			{
				var commonId = getFromCache(commonKey);
				if (commonId != null)
				{
					commonIds.Add(commonKey, commonId.Value);
					continue;
				}

				if (!notCachedKeyHashesByGroupType.TryGetValue(
					commonKey.ReportGroupType,
					out HashSet<string> keyHashes))
				{
					keyHashes = new HashSet<string>();
					notCachedKeyHashesByGroupType.Add(commonKey.ReportGroupType, keyHashes);
				}

				keyHashes.Add(commonKey.KeyHash);
			}

			// When every key was cached, no connection is opened.
			if (notCachedKeyHashesByGroupType.Count == 0)
			{
				return commonIds;
			}

			using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
			{
				foreach (var values in connection.EnumerateValues(
					sql: getGroupReportSql(notCachedKeyHashesByGroupType)))
				{
					// Result columns are id, report group type and key hash. If the same key comes
					// back more than once, the first row wins and only that id is cached.
					var commonKey = new ActivityReportCommonKey(values[1].AsByte(), values[2] as string);

					if (!commonIds.ContainsKey(commonKey))
					{
						var commonId = values[0].AsInt32();

						commonIds.Add(commonKey, commonId);
						updateCache(commonKey, commonId);
					}
				}
			}

			return commonIds;
		}
		#endregion

		#region Update
		/// <summary>
		/// Runs inside the caller's transaction and never commits it. Steps run in a fixed order:
		/// deletes, updates, inserts, renaming by group list, then common group and group list id
		/// refreshes. Each single-row delete or update must affect exactly one row, otherwise a
		/// DBConcurrencyException is thrown.
		/// </summary>
		private async Task UpdateActivitiesAsync(
			IDatabaseTransaction transaction,
			int reportId,
			ActivityReportUpdate update,
			CancellationToken cancellationToken)
		{
			using (Profiler.Task(nameof(UpdateActivitiesAsync)))
			{
				cancellationToken.ThrowIfCancellationRequested();

				if (update.DeleteActivityIds.Any())
				{
					using (Profiler.Task(nameof(DatabaseUpdateOperation.Delete)))
					{
						foreach (var deleteActivityId in update.DeleteActivityIds)
						{
							cancellationToken.ThrowIfCancellationRequested();

							// Cancellation is checked before each delete, but the statement itself
							// runs with CancellationToken.None, so a started delete is not
							// interrupted.
							var rows = await transaction.ExecuteNonQueryAsync(
								sql: _activityDatabaseProvider.DeleteActivitySql(),
								parameters: new[]
								{
									DbQueryParameter.Create("ReportId", reportId),
									DbQueryParameter.Create("ActivityId", deleteActivityId)
								},
								CancellationToken.None).ConfigureAwait(false);

							if (rows != 1)
							{
								throw new DBConcurrencyException();
							}
						}
					}
				}

				if (update.UpdateActivities.Any())
				{
					using (Profiler.Task(nameof(DatabaseUpdateOperation.Update)))
					{
						foreach (var updateActivity in update.UpdateActivities)
						{
							cancellationToken.ThrowIfCancellationRequested();

							var rows = await transaction.ExecuteNonQueryAsync(
								sql: _activityDatabaseProvider.UpdateActivitySql(),
								CreateActivityQueryParameters(reportId, updateActivity),
								cancellationToken).ConfigureAwait(false);

							if (rows != 1)
							{
								throw new DBConcurrencyException();
							}
						}
					}
				}

				if (update.CreateActivities.Any())
				{
					using (Profiler.Task(nameof(DatabaseUpdateOperation.Create)))
					{
						// Values must follow the column order of ActivityTable. Each UTC time is
						// the local time minus its offset, so 10:00 at +02:00 is stored with a UTC
						// time of 08:00. Other is stored as JSON text.
						var rows = update.CreateActivities
							.Select(a => DbRow.Create(
								reportId,
								a.ActivityId,
								a.Name,
								a.GroupId,
								a.CommonGroupId,
								a.GroupListId,
								a.CommonGroupListId,
								a.IsActive,
								a.IsBillable,
								a.StartTime.DateTime,
								a.StartTime.DateTime.Subtract(a.StartTime.Offset),
								a.EndTime.DateTime,
								a.EndTime.DateTime.Subtract(a.EndTime.Offset),
								a.Notes,
								a.RelatedActivityId,
								a.SourceId,
								a.CurrentChangeId.Sequence,
								a.CurrentChangeId.RandomValue,
								JsonConvert.SerializeObject(a.Other, JsonSettings.Default)))
							.ToArray();

						await transaction.InsertRowsAsync(_activityDatabaseProvider.ActivityTable, rows, cancellationToken).ConfigureAwait(false);
					}
				}

				// Renaming only happens when the flag is set and group lists were changed. The
				// affected row count is not checked, so zero matching activities is accepted.
				if (update.UpdateActivityNamesWithGroupListNames && update.ReportUpdate.UpdateGroupLists.Any())
				{
					using (Profiler.Task(nameof(update.UpdateActivityNamesWithGroupListNames)))
					{
						foreach (var group in update.ReportUpdate.UpdateGroupLists)
						{
							cancellationToken.ThrowIfCancellationRequested();

							await transaction.ExecuteNonQueryAsync(
								sql: _activityDatabaseProvider.UpdateActivityNamesSql(),
								parameters: new[]
								{
									DbQueryParameter.Create("ReportId", reportId),
									DbQueryParameter.Create(nameof(group.Name), group.Name),
									DbQueryParameter.Create(nameof(group.GroupListId), group.GroupListId),
									DbQueryParameter.Create(nameof(group.IsBillable), group.IsBillable)
								},
								cancellationToken).ConfigureAwait(false);
						}
					}
				}

				cancellationToken.ThrowIfCancellationRequested();

				// Keeps only groups whose current common key differs from the recorded old key. A
				// group id missing from OldGroupKeys is compared against the default value
				// instead.
				var updateGroups = update.ReportUpdate.UpdateGroups
					.Where(g => !Equals(new ActivityReportCommonKey(g), update.OldGroupKeys.GetValueOrDefault(g.GroupId)))
					.ToArray();
				if (updateGroups.Any())
				{
					using (Profiler.Task("UpdateActivityCommonGroupIds"))
					{
						foreach (var updateGroup in updateGroups)
						{
							cancellationToken.ThrowIfCancellationRequested();

							await transaction.ExecuteNonQueryAsync(
								sql: _activityDatabaseProvider.UpdateActivityCommonGroupIdsSql(),
								parameters: new[]
								{
									DbQueryParameter.Create("ReportId", reportId),
									DbQueryParameter.Create(nameof(updateGroup.GroupId), updateGroup.GroupId),
									DbQueryParameter.Create("CommonGroupId", updateGroup.CommonId)
								},
								cancellationToken).ConfigureAwait(false);
						}
					}
				}

				cancellationToken.ThrowIfCancellationRequested();

				// Same filtering as for groups, this time keyed by GroupListId against
				// OldGroupListKeys.
				var updateGroupLists = update.ReportUpdate.UpdateGroupLists
					.Where(gl => !Equals(new ActivityReportCommonKey(gl), update.OldGroupListKeys.GetValueOrDefault(gl.GroupListId)))
					.ToArray();
				if (updateGroupLists.Any())
				{
					using (Profiler.Task("UpdateActivityCommonGroupListIds"))
					{
						foreach (var updateGroupList in updateGroupLists)
						{
							cancellationToken.ThrowIfCancellationRequested();

							await transaction.ExecuteNonQueryAsync(
								sql: _activityDatabaseProvider.UpdateActivityCommonGroupListIdsSql(),
								parameters: new[]
								{
									DbQueryParameter.Create("ReportId", reportId),
									DbQueryParameter.Create(nameof(updateGroupList.GroupListId), updateGroupList.GroupListId),
									DbQueryParameter.Create("CommonGroupListId", updateGroupList.CommonId)
								},
								cancellationToken).ConfigureAwait(false);
						}
					}
				}
			}
		}

		/// <summary>
		/// Parameter names must match the placeholders in UpdateActivitySql. The values use the
		/// same conversions as the insert rows, including UTC computed as local minus offset and
		/// Other serialized to JSON.
		/// </summary>
		private DbQueryParameter[] CreateActivityQueryParameters(int reportId, ActivityReportActivity activity)
		{
			return new[]
			{
				DbQueryParameter.Create("ReportId", reportId),
				DbQueryParameter.Create(nameof(activity.ActivityId), activity.ActivityId),
				DbQueryParameter.Create(nameof(activity.Name), activity.Name),
				DbQueryParameter.Create(nameof(activity.GroupId), activity.GroupId),
				DbQueryParameter.Create(nameof(activity.CommonGroupId), activity.CommonGroupId),
				DbQueryParameter.Create(nameof(activity.GroupListId), activity.GroupListId),
				DbQueryParameter.Create(nameof(activity.CommonGroupListId), activity.CommonGroupListId),
				DbQueryParameter.Create(nameof(activity.IsActive), activity.IsActive),
				DbQueryParameter.Create(nameof(activity.IsBillable), activity.IsBillable),
				DbQueryParameter.Create("StartLocalTime", activity.StartTime.DateTime),
				DbQueryParameter.Create("StartUtcTime", activity.StartTime.DateTime.Subtract(activity.StartTime.Offset)),
				DbQueryParameter.Create("EndLocalTime", activity.EndTime.DateTime),
				DbQueryParameter.Create("EndUtcTime", activity.EndTime.DateTime.Subtract(activity.EndTime.Offset)),
				DbQueryParameter.Create(nameof(activity.Notes), activity.Notes),
				DbQueryParameter.Create(nameof(activity.RelatedActivityId), activity.RelatedActivityId),
				DbQueryParameter.Create(nameof(activity.SourceId), activity.SourceId),
				DbQueryParameter.Create("CurrentChangeSequence", activity.CurrentChangeId.Sequence),
				DbQueryParameter.Create("CurrentChangeRandomValue", activity.CurrentChangeId.RandomValue),
				DbQueryParameter.Create(nameof(activity.Other), JsonConvert.SerializeObject(activity.Other, JsonSettings.Default))
			};
		}

		/// <summary>
		/// Runs the given SQL for one report in its own committed transaction, again and again,
		/// until a pass affects zero rows. Work committed before a cancellation is kept. If the
		/// loop stops because of cancellation, the final check throws OperationCanceledException.
		/// </summary>
		private async Task CollectGarbageAsync(
			int reportId,
			string collectGarbageSql,
			CancellationToken cancellationToken)
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
				{
					cancellationToken.ThrowIfCancellationRequested();

					var rows = await transaction.ExecuteNonQueryAsync(
						collectGarbageSql,
						parameters: new[]
						{
							DbQueryParameter.Create("ReportId", reportId),
						},
						cancellationToken).ConfigureAwait(false);

					// Commits even on the pass that affects zero rows, then leaves the loop.
					transaction.Commit();

					if (rows == 0)
					{
						break;
					}
				}
			}

			cancellationToken.ThrowIfCancellationRequested();
		}
		#endregion

		private ActivityReportActivityWithTimelinePublishKey CreateActivityWithTimelinePublishKey(
			string publishKey,
			object[] row)
		{
			return new ActivityReportActivityWithTimelinePublishKey
			{
				ActivityReportActivity = CreateActivity(row),
				TimelinePublishKey = publishKey
			};
		}

		/// <summary>
		/// Column 0 is not read here. Columns 1 to 18 map by position, so the SELECT column order
		/// must stay in step. Start and end are rebuilt from a local and UTC pair, and a database
		/// null in column 18 leaves Other as null.
		/// </summary>
		private ActivityReportActivity CreateActivity(object[] row)
		{
			return new ActivityReportActivity()
			{
				ActivityId = row[1].AsInt32(),
				Name = row[2].AsString(),
				GroupId = row[3].AsNullableInt32(),
				CommonGroupId = row[4].AsNullableInt32(),
				GroupListId = row[5].AsNullableInt32(),
				CommonGroupListId = row[6].AsNullableInt32(),
				IsActive = row[7].AsNullableBoolean(),
				IsBillable = row[8].AsNullableBoolean(),
				StartTime = SharedDateTimeHelper.CreateDateTimeOffset(row[9].AsDateTime(), row[10].AsDateTime()),
				EndTime = SharedDateTimeHelper.CreateDateTimeOffset(row[11].AsDateTime(), row[12].AsDateTime()),
				Notes = row[13].AsString(),
				RelatedActivityId = row[14].AsNullableInt32(),
				SourceId = row[15].AsString(),
				CurrentChangeId = new RandomSequence(row[16].AsInt32(), row[17].AsInt32()),

				Other = row[18].IsNull() ? null : JsonConvert.DeserializeObject<ExpandoObject>(row[18].AsString()),
			};
		}

		/// <summary>
		/// A null merge flag is read as true. Report and activity ids stay nullable.
		/// </summary>
		private ActivityReportActivityTime CreateActivityTime(object[] row)
		{
			var reportId = row[1].AsNullableInt32();
			var activityId = row[2].AsNullableInt32();
			var canBeMerged = row[3].AsNullableBoolean() ?? true;
			var localStart = SharedDateTimeHelper.CreateDateTimeOffset(row[4].AsDateTime(), row[5].AsDateTime());
			var localEnd = SharedDateTimeHelper.CreateDateTimeOffset(row[6].AsDateTime(), row[7].AsDateTime());

			return new ActivityReportActivityTime(
				reportId: reportId,
				activityId: activityId,
				canBeMerged: canBeMerged,
				localStart: localStart,
				localEnd: localEnd);
		}

		/// <summary>
		/// Start and end are taken as plain DateTime values with no offset attached.
		/// </summary>
		private ActiveTimeActivity CreateActiveTimeActivity(object[] row)
		{
			return new ActiveTimeActivity(
				name: row[1].AsString(),
				groupId: row[2].AsNullableInt32(),
				isBillable: row[3].AsNullableBoolean(),
				start: row[4].AsDateTime(),
				end: row[5].AsDateTime());
		}

		#region UpdateCommonGroups
		/// <summary>
		/// Splits the computed common groups by CommonId: 0 means a new row, and any other value
		/// means an existing row to update. The returned dictionary maps each CommonKey to its id,
		/// and ToDictionary throws if two entries share a key.
		/// </summary>
		private async Task<Dictionary<ActivityReportCommonKey, int>> UpdateCommonGroupsAsync(IDatabaseTransaction transaction, ReportUpdate update, CancellationToken cancellationToken)
		{
			using (Profiler.Task(nameof(UpdateCommonGroupsAsync)))
			{
				cancellationToken.ThrowIfCancellationRequested();

				var updates = new List<ActivityReportCommonGroup>();
				var inserts = new List<ActivityReportCommonGroup>();

				foreach (var commonGroup in CreateCommonGroupUpdates(transaction, update, cancellationToken))
				{
					if (commonGroup.CommonId == 0)
					{
						inserts.Add(commonGroup);
					}
					else
					{
						updates.Add(commonGroup);
					}
				}

				if (updates.Any())
				{
					using (Profiler.Task(nameof(DatabaseUpdateOperation.Update)))
					{
						// All updates go out as one batch. Each statement's parameters carry the
						// suffix i, such as Name0 and Name1, so that names do not collide within
						// the batch.
						var queries = updates.Select((cg, i) =>
							DbQuery.Create(
								sql: _activityDatabaseProvider.UpdateCommonGroupSql(i),
								parameters: new[]
								{
									DbQueryParameter.Create($"{nameof(cg.CommonId)}{i}", cg.CommonId),
									DbQueryParameter.Create($"ReportGroupType{i}", cg.CommonKey.ReportGroupType),
									DbQueryParameter.Create($"KeyHash{i}", cg.CommonKey.KeyHash),
									DbQueryParameter.Create($"GroupType{i}", cg.GroupType),
									DbQueryParameter.Create($"Key{i}", cg.Key),
									DbQueryParameter.Create($"Name{i}", cg.Name),
									DbQueryParameter.Create($"Color{i}", cg.Color),
									DbQueryParameter.Create($"Icon16{i}", cg.Icon16),
									DbQueryParameter.Create($"Icon32{i}", cg.Icon32),
									DbQueryParameter.Create($"IsBillable{i}", cg.IsBillable),
									DbQueryParameter.Create($"UpperKey{i}", cg.Key.ToUpperKey())
								}))
							.ToArray();

						var result = await transaction.ExecuteNonQueryAsync(queries, cancellationToken).ConfigureAwait(false);

						// The total affected rows must equal the number of updates. Any mismatch
						// aborts with DBConcurrencyException.
						if (result != updates.Count)
						{
							throw new DBConcurrencyException(
								$"Invalid number of updates. Expected {updates.Count}, " +
								$"but was {result}.");
						}

						transaction.ExecuteAfterCommit(
							() => updates.Each(g => this._activityReportCache.UpdateCommonGroup(g)));
					}
				}

				if (inserts.Any())
				{
					using (Profiler.Task(nameof(DatabaseUpdateOperation.Insert)))
					{
						// Reserves a block of ids in one call: with newId 500 and 3 inserts, the
						// rows get 500, 501 and 502.
						var newId = await _sequence.GetNextValueAsync(
							transaction: transaction,
							sequenceName: "GroupReport/CommonGroup/Id",
							count: inserts.Count,
							lockRecord: false,
							cancellationToken: cancellationToken).ConfigureAwait(false);

						var rows = inserts.Select((cg, i) => DbRow.Create(
							newId + i,
							cg.CommonKey.ReportGroupType,
							cg.CommonKey.KeyHash,
							cg.GroupType,
							cg.Key,
							cg.Name,
							cg.Color,
							cg.Icon16,
							cg.Icon32,
							cg.IsBillable,
							cg.Key.ToUpperKey()))
							.ToArray();

						await transaction.InsertRowsAsync(_activityDatabaseProvider.CommonGroupTable, rows, cancellationToken).ConfigureAwait(false);

						// Writes the assigned ids back onto the objects, so that the cache
						// callback and the returned dictionary see real ids instead of 0.
						inserts.Each((cg, i) => cg.CommonId = newId + i);

						// The cache is changed only after the transaction commits, so a rollback
						// leaves it untouched.
						transaction.ExecuteAfterCommit(
							() => inserts.Each(g => this._activityReportCache.UpdateCommonGroup(g)));
					}
				}

				return updates.Concat(inserts).ToDictionary(g => g.CommonKey, g => g.CommonId);
			}
		}
		#endregion
	}
}
