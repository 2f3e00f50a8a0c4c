/*
 * Computes activity-report totals for a set of timeline publish keys. It resolves the keys to
 * report ids on one open connection, runs SQL built by the provider in batches of 50 report ids,
 * and merges the rows from every batch. Hour-range filters become named parameters through
 * GetHourQueryByTableWithParameters: its dictionary goes to the SQL builder and its flat array is
 * bound to the command, so the SQL names exactly the parameters the array supplies. For
 * time-column queries, GetSelectAndGroupByColumns picks the select and grouping columns and
 * GetCreateQueryTimeRowFunc decodes the matching row shape.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Reporting.CommonQueries;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
  public partial class SqlActivityReportDatabase : IActivityReportDatabase
  {
    /// <summary>
    /// Builds one prefix parameter per key start, named KeyStart0, KeyStart1 and so on, whose value
    /// is the key start passed through ToUpperKey with a trailing %. For example, two key starts
    /// give KeyStart0 and KeyStart1, and ReportGroupType is added after them as a byte.
    /// </summary>
    private ActivityReportCommonGroupList[] GetCommonGroupLists(IDatabaseQueryable queryable, ReportGroupType reportGroupType, string[] keyStarts)
    {
      var keyStartParameters = keyStarts
        .Select((ks, i) => DbQueryParameter.Create($"KeyStart{i}", $"{ks.ToUpperKey()}%"))
        .ToArray();

      return queryable
        .EnumerateValues(_activityDatabaseProvider.GetCommonGroupListSql(keyStartParameters.Select(p => p.Name)),
          keyStartParameters.Append(DbQueryParameter.Create("ReportGroupType", (byte)reportGroupType)).ToArray())
        .Select(ActivityReportCommonGroupList.Create)
        .Where(g => keyStarts.Any(keyStart => g.Key.StartsWith(keyStart, StringComparison.OrdinalIgnoreCase))).ToArray();
    }

    /// <summary>
    /// Item1 is an extra select expression, or null when none is needed, and Item2 is the column to
    /// group on. A null column and TimelinePublishKey both group by ReportId, while HourOfDay and
    /// Date group by Date. The date expression is built from the Hour column and aliased as Date.
    /// </summary>
    private Tuple<string, string> GetSelectAndGroupByColumns(QueryTimeColumn returnColumn)
    {
      if (returnColumn == null || returnColumn is QueryTimeColumn.TimelinePublishKey)
        return new Tuple<string, string>(null, "ReportId");

      if (returnColumn is QueryTimeColumn.HourOfDay hourOfDay)
        return Tuple.Create(_activityDatabaseProvider.GetHourOfDayColumnSql(hourOfDay.ShiftDayStart), "Date");

      if (returnColumn is QueryTimeColumn.Date date)
        return Tuple.Create($"{_activityDatabaseProvider.GetDateSql("Hour", date.DateType, date.FirstDayOfWeek, date.ShiftDayStart)} Date", "Date");

      throw new ArgumentOutOfRangeException(nameof(returnColumn), returnColumn.GetType(), "Unknown QueryTimeColumn type");
    }

    /// <summary>
    /// Each decoder reads row[1] and row[0] as the first two QueryTimeRow arguments, in that order,
    /// and row[2] as the value of the return column. For TimelinePublishKey, row[2] is a report id
    /// that the callback turns into a key. For a null column, row[2] is not read.
    /// </summary>
    private Func<object[], QueryTimeRow> GetCreateQueryTimeRowFunc(QueryTimeColumn returnColumn, Func<int, string> getTimelinePublishKeyByReportId)
    {
      if (returnColumn == null)
        return row => new QueryTimeRow(row[1].AsInt32(), row[0].AsInt32(), null, null, null);

      if (returnColumn is QueryTimeColumn.TimelinePublishKey)
        return row => new QueryTimeRow(row[1].AsInt32(), row[0].AsInt32(), getTimelinePublishKeyByReportId(row[2].AsInt32()), null, null);

      if (returnColumn is QueryTimeColumn.HourOfDay)
        return row => new QueryTimeRow(row[1].AsInt32(), row[0].AsInt32(), null, row[2].AsInt32(), null);

      if (returnColumn is QueryTimeColumn.Date)
        return row => new QueryTimeRow(row[1].AsInt32(), row[0].AsInt32(), null, null, row[2].AsDateTime());

      throw new ArgumentOutOfRangeException(nameof(returnColumn), returnColumn.GetType(), "Unknown QueryTimeColumn type");
    }

    /// <summary>
    /// For the table entry at index i and its query at index j, this creates from{i}_{j} and
    /// to{i}_{j} from the StartDateTime of each bound, or null when that bound is absent. For
    /// example, if the first table has one query with both bounds, it yields from0_0 and to0_0.
    /// </summary>
    private Tuple<Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]>, DbQueryParameter[]> GetHourQueryByTableWithParameters(Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable)
    {
      var hourParametersByTable = hourQueryByTable
        .Select((k, i) => new { key = k.Key, parameters = k.Value.Select((v, j) => Tuple.Create(v.From == null ? null : DbQueryParameter.Create($"from{i}_{j}", v.From.Value.StartDateTime), v.To == null ? null : DbQueryParameter.Create($"to{i}_{j}", v.To.Value.StartDateTime))) })
        .ToDictionary(x => x.key, x => x.parameters.ToArray());


      // The list is flattened in dictionary order, with each from before its to, and nulls are
      // dropped, so only bounds that exist are bound to the command.
      var orderedParameters = hourParametersByTable.SelectMany(x => x.Value.SelectMany(v => new[] { v.Item1, v.Item2 })).Where(p => p != null).ToArray();

      return Tuple.Create(hourParametersByTable, orderedParameters);
    }

    public async Task<double> GetGroupTotalHoursAsync(string[] timelinePublishKeys, ReportGroupType reportGroupType, Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart, CancellationToken cancellationToken)
    {
      using (Profiler.Task("SqlActivityReportDatabase.GetGroupTotalHours"))
      {
        // Seconds from each batch are summed as a long and converted to hours once at the end. For
        // example, 3600 s plus 1800 s gives 1.5 h.
        long totalSeconds = 0;
        using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        {
          var reportIds = await GetReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);
          // Report ids are sent in batches of 50 so that each SQL statement lists at most 50 of
          // them.
          foreach (var ids in reportIds.Batch(50))
          {
            var hourQueryByTableWithParameters = GetHourQueryByTableWithParameters(hourQueryByTable);

            using (Profiler.Task("GetTotalHoursSql"))
              totalSeconds += (await connection.ExecuteScalarAsync(
                _activityDatabaseProvider.GetTotalHoursSql(ids, (byte)reportGroupType, hourQueryByTableWithParameters.Item1, daysOfWeek, hoursOfDay, shiftDayStart),
                hourQueryByTableWithParameters.Item2,
                cancellationToken)).AsNullableInt64() ?? 0;
          }
        }

        return totalSeconds / 3600.0;
      }
    }

    /// <summary>
    /// Returns total hours per common id across all of the keys' reports. When maxResultCount is
    /// set, it keeps only that many ids with the most hours.
    /// </summary>
    public async Task<Dictionary<int, double>> GetTopGroupsTotalHoursByKeyAsync(string[] timelinePublishKeys, ReportGroupType reportGroupType, int? maxResultCount, Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart, CancellationToken cancellationToken)
    {
      using (Profiler.Task("SqlActivityReportDatabase.GetTopGroupsTotalHoursByKey"))
      {
        var totalSecondsByCommonIds = new List<KeyValuePair<int, long>>();
        using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        {
          var reportIds = await GetReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);
          // A group cut from one batch can still rank among the top after merging, so a batch is
          // only limited when it is the only one.
          var batchMaxResultCount = reportIds.Length > 50 ? null : maxResultCount;
          foreach (var ids in reportIds.Batch(50))
          {
            var hourQueryByTableWithParameters = GetHourQueryByTableWithParameters(hourQueryByTable);
            using (Profiler.Task("GetTopGroupsSql"))
              connection.EnumerateValues(
                  _activityDatabaseProvider.GetTopGroupsSql(ids, (byte)reportGroupType, batchMaxResultCount, hourQueryByTableWithParameters.Item1, daysOfWeek, hoursOfDay, shiftDayStart),
                  hourQueryByTableWithParameters.Item2)
                .Each(r => totalSecondsByCommonIds.Add(new KeyValuePair<int, long>(r[0].AsInt32(), r[1].AsInt64())));
          }
        }

        // A common id can come back from more than one batch, so the seconds are converted to
        // hours and then summed per id. For example, 1800 s and 5400 s give 0.5 h plus 1.5 h,
        // which is 2.0 h.
        var result = totalSecondsByCommonIds
           .Select(p => new KeyValuePair<int, double>(p.Key, p.Value / 3600.0))
           .GroupBy(p => p.Key, p => p.Value)
           .Select(g => new { commonId = g.Key, TotalHours = g.Sum() })
           .ToArray();

        result = result.OrderByDescending(g => g.TotalHours).ToArray();

        // The limit is applied after merging the batches.
        if (maxResultCount != null)
          result = result.OrderByDescending(g => g.TotalHours).Take(maxResultCount.Value).ToArray();

        return result.ToDictionary(g => g.commonId, g => g.TotalHours);
      }
    }

    /// <summary>
    /// Shares its helper with GetCommonGroupListIdsAsync. The two differ only in the cache lookup,
    /// the cache update and the SQL that are passed in.
    /// </summary>
    public async Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupIdsAsync(IEnumerable<ActivityReportCommonKey> commonKeys, CancellationToken cancellationToken)
    {
      using (Profiler.Task("SqlActivityReportDatabase.GetCommonGroupIds"))
      {
        return await GetCommonGroupIdsOrCommonGroupListIdsAsync(commonKeys, _activityReportCache.GetCommonGroupIdByKey, _activityReportCache.UpdateCommonGroupId, _activityDatabaseProvider.GetGroupReportCommonGroupSql, cancellationToken).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// Same flow as GetCommonGroupIdsAsync, but it uses the cache members and SQL for common group
    /// lists.
    /// </summary>
    public async Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupListIdsAsync(IEnumerable<ActivityReportCommonKey> commonKeys, CancellationToken cancellationToken)
    {
      using (Profiler.Task("SqlActivityReportDatabase.GetCommonGroupListIdsAsync"))
      {
        return await GetCommonGroupIdsOrCommonGroupListIdsAsync(commonKeys, _activityReportCache.GetCommonGroupListIdByKey, _activityReportCache.UpdateCommonGroupListId, _activityDatabaseProvider.GetGroupReportCommonGroupListSql, cancellationToken).ConfigureAwait(false);
      }
    }

    /// <summary>
    /// Returns total seconds per timeline publish key for the report ids that those keys resolve
    /// to. A null commonGroupIds is passed on to the SQL builder, while an empty array returns an
    /// empty result at once. The parameters are built once and reused for every batch.
    /// </summary>
    public async Task<Dictionary<string, int>> GetTotalSecondsByTimelinePublishKeysAsync(string[] timelinePublishKeys, int[] commonGroupIds, ReportGroupType reportGroupType, Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart, CancellationToken cancellationToken)
    {
      using (Profiler.Task("SqlActivityReportDatabase.GetTotalSecondsByTimelinePublishKeys"))
      {
        var result = new Dictionary<string, int>();

        // when no database reports, return empty result
        if (!timelinePublishKeys.Any() || (commonGroupIds != null && !commonGroupIds.Any()))
          return result;

        using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        {
          // The map from report id to publish key supplies both the ids to batch and the way each
          // row is translated back to its key.
          var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);
          var hourQueryByTableWithParameters = GetHourQueryByTableWithParameters(hourQueryByTable);
          foreach (var ids in timelinePublishKeyByReportId.Keys.Batch(50))
          {
            var sql = _activityDatabaseProvider.GetTotalSecondsByReportIdsSql(ids, commonGroupIds, (byte)reportGroupType, hourQueryByTableWithParameters.Item1, daysOfWeek, hoursOfDay, shiftDayStart);
            connection.EnumerateValues(sql, hourQueryByTableWithParameters.Item2)
              .Each(r => result.Add(timelinePublishKeyByReportId[r[0].AsInt32()], r[1].AsInt32()));
          }
        }

        return result;
      }
    }

    /// <summary>
    /// Unlike GetTotalSecondsByTimelinePublishKeysAsync, this method has no early return for empty
    /// input and does not filter by days of week or hours of day. Each row holds a report id, an
    /// hour start and seconds.
    /// </summary>
    public async Task<TimelineHourDbView[]> GetTotalSecondsByTimelineHourAsync(string[] timelinePublishKeys, int[] commonGroupIds, ReportGroupType reportGroupType, Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, CancellationToken cancellationToken)
    {
      using (Profiler.Task("SqlActivityReportDatabase.GetTotalSecondsByTimelineHour"))
      {
        var result = new List<TimelineHourDbView>();
        using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
        {
          var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);
          var hourQueryByTableWithParameters = GetHourQueryByTableWithParameters(hourQueryByTable);
          foreach (var ids in timelinePublishKeyByReportId.Keys.Batch(50))
          {
            var sql = _activityDatabaseProvider.GetTotalSecondsByReportHourSql(ids, commonGroupIds, (byte)reportGroupType, hourQueryByTableWithParameters.Item1);
            connection.EnumerateValues(sql, hourQueryByTableWithParameters.Item2)
              .Each(r => result.Add(new TimelineHourDbView(timelinePublishKeyByReportId[r[0].AsInt32()], new Hour(r[1].AsDateTime()), r[2].AsInt32())));
          }
        }

        return result.ToArray();
      }
    }
  }
}
