/*
 * Builds the SQL text for the activity report tables: activities and their hour index, common
 * groups and group lists keyed by report group type and key hash, and per-hour group time tables
 * for each rule and group type. Named values are left as @ parameters for the caller to bind,
 * while report ids, common ids and key hashes are written straight into the text. Time queries
 * share one path: GroupTimesSql unions the rows of every table in queryByTable, Filter narrows
 * them by common id, hour of day and day of week, and the calling method sums TotalSeconds.
 * Derived classes supply the dialect members at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
	/// <summary>
	/// The activity report's SQL. The statements are plain SQL; each database gives the date
	/// functions, row limits and chunked deletes of the abstract members at the end, and the
	/// connection to its reports database (databases.Reports.&lt;type&gt;).
	/// </summary>
	public abstract class SqlActivityReportDatabaseProvider : ISqlActivityReportDatabaseProvider
	{
		public const string DatabaseName = "Reports";
		/// <summary>
		/// Starts every table name, including the Group and GroupList tables named directly in
		/// garbage collection.
		/// </summary>
		private const string Prefix = "Ar_";
		/// <summary>
		/// The row count handed to ChunkedDeleteSql for each chunk of a garbage delete.
		/// </summary>
		private const int GarbageChunkSize = 1000;

		/// <summary>
		/// The four group types that keep time tables; crossed with the two rules they give the
		/// eight tables in AllGroupTimeTables.
		/// </summary>
		private static readonly byte[] GroupTimeReportGroupTypes =
			{ (byte)ReportGroupType.Application, (byte)ReportGroupType.Document, (byte)ReportGroupType.WebSite, (byte)ReportGroupType.Tag };

		public abstract SqlConnectionInfo ConnectionInfo { get; }

		/// <summary>
		/// Built once per provider from the prefix; the statements below read their names and
		/// column lists.
		/// </summary>
		public DbTable ActivityTable { get; } = ActivityReportTables.ActivityTable(Prefix);
		public DbTable CommonGroupTable { get; } = ActivityReportTables.CommonGroupTable(Prefix);
		public DbTable CommonGroupListTable { get; } = ActivityReportTables.CommonGroupListTable(Prefix);
		public DbTable ActivityTimeTableByHour() => ActivityReportTables.ActivityTimeTable(Prefix);
		public DbTable GroupTimeTable(ActivityReportTimeTableRule timeTableRule, byte reportGroupType) => ActivityReportTables.GroupTimeTable(Prefix, timeTableRule, reportGroupType);

		/// <summary>
		/// The time tables of every group type that keeps times.
		/// </summary>
		private IEnumerable<string> AllGroupTimeTables => GroupTimeReportGroupTypes.SelectMany(t => ActivityReportTimeTableRules.All.Select(r => GroupTimeTable(r, t).Name));

		// garbage collection

		public string CollectActivityGarbageSql()
		{
			// Two chunked deletes joined with a semicolon that share one @ReportId: first the
			// activities, then their hour index.
			return ChunkedDeleteSql(ActivityTable.Name, "ReportId = @ReportId", GarbageChunkSize) + ";" +
				ChunkedDeleteSql(ActivityTimeTableByHour().Name, "ReportId = @ReportId", GarbageChunkSize);
		}

		public string CollectTimeGarbageSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
		{
			return ChunkedDeleteSql(GroupTimeTable(timeTableRule, reportGroupType).Name, "ReportId = @ReportId", GarbageChunkSize);
		}

		/// <summary>
		/// A common group is kept while a group, an activity or a row of any time table refers to its
		/// id; the time tables of groups and of group lists are not told apart, so either keeps it.
		/// </summary>
		public string ColllectCommonGroupGarbageSql() => CollectCommonGarbageSql(CommonGroupTable.Name, $"{Prefix}Group", "CommonGroupId");

		/// <summary>
		/// A group list is kept while the group list table, an activity's CommonGroupListId or a
		/// row of any time table refers to it.
		/// </summary>
		public string CollectCommonGroupListGarbageSql() => CollectCommonGarbageSql(CommonGroupListTable.Name, $"{Prefix}GroupList", "CommonGroupListId");

		/// <summary>
		/// Builds "delete ... where CommonId not in (a union b union ...)"; for group lists that is
		/// 2 fixed selects plus 8 time-table selects, 10 in all.
		/// </summary>
		private string CollectCommonGarbageSql(string commonTable, string entityTable, string activityColumn)
		{
			// The is not null filters keep nulls out of the not in list, since one null there
			// makes the test unknown for every row and nothing would be deleted.
			var used = new[] { $"select CommonId from {entityTable} where CommonId is not null", $"select {activityColumn} from {ActivityTable.Name} where {activityColumn} is not null" }
				.Concat(AllGroupTimeTables.Select(t => $"select CommonId from {t}"));
			return $"delete from {commonTable} where CommonId not in ({string.Join(" union ", used)})";
		}

		// activities

		public string GetActivitySql() => $"{SelectActivities} where ReportId = @ReportId and ActivityId = @ActivityId";

		public string GetActivitiesByIdsSql(IEnumerable<string> activityIdParameters) => $"{SelectActivities} where ReportId = @ReportId and {In("ActivityId", activityIdParameters)}";

		public string GetActivitiesByGroupIdsSql(IEnumerable<string> groupIdParameters) => $"{SelectActivities} where ReportId = @ReportId and {In("GroupId", groupIdParameters)}";

		public string GetActivitiesByGroupListIdsSql(IEnumerable<string> groupListIdParameters) => $"{SelectActivities} where ReportId = @ReportId and {In("GroupListId", groupListIdParameters)}";

		public string GetActivitiesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime, bool orderAscending = true)
		{
			// The time filter may add an exists subquery, and the order by comes after it.
			return $"{SelectActivities}{ActivityTimeFilter(reportIdParameters, fromTime, toTime)} order by StartLocalTime{(orderAscending ? "" : " desc")}";
		}

		/// <summary>
		/// Every activity of a report counts as mergeable (a null CanBeMerged).
		/// </summary>
		public string GetActivityTimesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime)
		{
			return $"select ReportId, ReportId, ActivityId, null, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime from {ActivityTable.Name}" +
				ActivityTimeFilter(reportIdParameters, fromTime, toTime);
		}

		/// <summary>
		/// Activities marked inactive are left out.
		/// </summary>
		public string GetActiveTimeActivitiesSql(IEnumerable<string> reportIdParameters, DateTime fromTime, DateTime toTime)
		{
			// A null IsActive counts as active here; True is the dialect's literal, "1" by
			// default.
			return $"select ReportId, Name, GroupId, IsBillable, StartLocalTime, EndLocalTime from {ActivityTable.Name}" +
				ActivityTimeFilter(reportIdParameters, fromTime, toTime) + $" and (IsActive is null or IsActive = {True})";
		}

		/// <summary>
		/// For computer usage only the active activities count.
		/// </summary>
		public string GetFirstLastActivitiesSql(IEnumerable<string> reportIdParameters, bool computerUsage)
		{
			// With computerUsage, only rows whose IsActive equals True count, so rows with a null
			// IsActive are left out here, unlike in GetActiveTimeActivitiesSql.
			return $"select ReportId, min(StartLocalTime), max(EndLocalTime) from {ActivityTable.Name} where {In("ReportId", reportIdParameters)}" +
				$"{(computerUsage ? $" and IsActive = {True}" : "")} group by ReportId";
		}

		public string GetFirstLastActivitiesFromTagsSql(IEnumerable<string> reportIdParameters, IEnumerable<string> commonIdParameters, bool inverse)
		{
			// With ["C0"] and inverse the condition is " and CommonGroupListId not in (@C0)"; rows
			// with a null CommonGroupListId match neither form.
			var tagCondition = commonIdParameters == null ? "" : $" and CommonGroupListId {(inverse ? "not " : "")}in ({Parameters(commonIdParameters)})";
			return $"select ReportId, min(StartLocalTime), max(EndLocalTime) from {ActivityTable.Name} where {In("ReportId", reportIdParameters)}{tagCondition} group by ReportId";
		}

		public string DeleteActivitySql() => $"delete from {ActivityTable.Name} where ReportId = @ReportId and ActivityId = @ActivityId";

		public string UpdateActivitySql()
		{
			// Skip(2) leaves out the first two columns, so ActivityTable must list ReportId and
			// ActivityId first; each other column is set from a parameter of the same name.
			return $"update {ActivityTable.Name} set {string.Join(", ", ActivityTable.Columns.Skip(2).Select(c => $"{c.Name} = @{c.Name}"))} " +
				"where ReportId = @ReportId and ActivityId = @ActivityId";
		}

		/// <summary>
		/// Renames every activity of the group list in the report in one statement.
		/// </summary>
		public string UpdateActivityNamesSql() => $"update {ActivityTable.Name} set Name = @Name, IsBillable = @IsBillable where ReportId = @ReportId and GroupListId = @GroupListId";

		public string UpdateActivityCommonGroupIdsSql() => $"update {ActivityTable.Name} set CommonGroupId = @CommonGroupId where ReportId = @ReportId and GroupId = @GroupId";

		public string UpdateActivityCommonGroupListIdsSql() => $"update {ActivityTable.Name} set CommonGroupListId = @CommonGroupListId where ReportId = @ReportId and GroupListId = @GroupListId";

		public string ActivityTimeTableByHourDeleteSql() => $"delete from {ActivityTimeTableByHour().Name} where ReportId = @ReportId and Hour = @Hour and ActivityId = @ActivityId";

		/// <summary>
		/// Columns come in ActivityTable's order, which readers of these rows depend on.
		/// </summary>
		private string SelectActivities => $"select {string.Join(", ", ActivityTable.Columns.Select(c => c.Name))} from {ActivityTable.Name}";

		/// <summary>
		/// The report condition, then the activities overlapping the range: found by their hours
		/// (FromHour to ToHour, the end excluded), then checked on their exact times.
		/// </summary>
		private string ActivityTimeFilter(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime)
		{
			var sql = $" where {In("ReportId", reportIdParameters)}";
			// With no time bounds only the report condition applies and the hour index is not
			// read.
			if (fromTime == null && toTime == null)
				return sql;

			// The exists subquery finds activities through the hour index: rows from @FromHour up
			// to, but not including, @ToHour.
			var byHour = ActivityTimeTableByHour().Name;
			sql += $" and exists (select 1 from {byHour} h where h.ReportId = {ActivityTable.Name}.ReportId and h.ActivityId = {ActivityTable.Name}.ActivityId" +
				$"{(fromTime == null ? "" : " and h.Hour >= @FromHour")}{(toTime == null ? "" : " and h.Hour < @ToHour")})";
			// The exact check keeps only real overlap: an activity ending exactly at @FromTime or
			// starting at @ToTime is left out; only the parameters for given bounds are used.
			return sql + (toTime == null ? "" : " and StartLocalTime < @ToTime") + (fromTime == null ? "" : " and EndLocalTime > @FromTime");
		}

		// group lists of a report

		/// <summary>
		/// Each group list's latest activity, for the 100 group lists changed last in each report.
		/// </summary>
		public string GetLatestGroupListSql(IEnumerable<string> reportIdParameters)
		{
			// The CTE takes each group list's highest CurrentChangeSequence, and the join brings
			// back the activity carrying it for its Name and Notes.
			return $"with l as (select ReportId, GroupListId, max(CurrentChangeSequence) ChangeSequence from {ActivityTable.Name} " +
				$"where {In("ReportId", reportIdParameters)} and GroupListId is not null group by ReportId, GroupListId) " +
				$"select l.ReportId, l.GroupListId, a.Name, a.Notes, l.ChangeSequence from l join {ActivityTable.Name} a " +
				"on a.ReportId = l.ReportId and a.GroupListId = l.GroupListId and a.CurrentChangeSequence = l.ChangeSequence " +
				"where (select count(*) from l n where n.ReportId = l.ReportId and n.ChangeSequence > l.ChangeSequence) < 100 " +
				"order by l.ReportId, l.ChangeSequence desc";
		}

		public string GetUsedGroupListIdsSql() => $"select distinct GroupListId from {ActivityTable.Name} where ReportId = @ReportId and GroupListId is not null";

		/// <summary>
		/// The map, the usage counts and the time summary all start from the report's activities,
		/// so they name the same group lists.
		/// </summary>
		public string GetCommonGroupListIdMapSql()
		{
			// When several group lists of the report share a common id, min picks one of them, the
			// lowest.
			return $"select CommonGroupListId, min(GroupListId) from {ActivityTable.Name} where ReportId = @ReportId and CommonGroupListId is not null group by CommonGroupListId";
		}

		public string GetGroupListUsageCountSql()
		{
			return $"select GroupListId, count(*) from {ActivityTable.Name} where ReportId = @ReportId and GroupListId is not null group by GroupListId";
		}

		public string GetCommonGroupListUsageTimeSummarySql()
		{
			// Reads the day table for tags: max(Hour) is the last hour with time and sum gives all
			// seconds, for the report's own group lists only.
			var table = GroupTimeTable(ActivityReportTimeTableRules.All.First(r => r.TimeGrouping == ActivityReportTimeGrouping.Day), (byte)ReportGroupType.Tag).Name;
			return $"select CommonId, max(Hour), sum(TotalSeconds) from {table} where ReportId = @ReportId " +
				$"and CommonId in (select CommonGroupListId from {ActivityTable.Name} where ReportId = @ReportId) group by CommonId";
		}

		// common groups and group lists

		public string GetCommonGroupListSql(IEnumerable<string> keyStartParameters)
		{
			// Each parameter holds a like pattern for UpperKey; the parentheses keep the or joins
			// inside the ReportGroupType condition.
			return $"{Select(CommonGroupListTable)} where ReportGroupType = @ReportGroupType and ({string.Join(" or ", keyStartParameters.Select(p => $"UpperKey like @{p}"))})";
		}

		/// <summary>
		/// Ids 3 and 7 give "CommonId in (3, 7)".
		/// </summary>
		public string GetCommonGroupListSql(IEnumerable<int> commonIds) => $"{Select(CommonGroupListTable)} where CommonId in ({string.Join(", ", commonIds)})";

		public string GetGroupReportCommonGroupsSql(IEnumerable<string> keyHashes, byte reportGroupType)
		{
			// The group type byte is written as a number and the key hashes as quoted literals.
			return $"{Select(CommonGroupTable)} where ReportGroupType = {reportGroupType} and KeyHash in ({Quote(keyHashes)})";
		}

		public string GetGroupReportCommonGroupsSql(IEnumerable<int> commonIds) => $"{Select(CommonGroupTable)} where CommonId in ({string.Join(", ", commonIds)})";

		public string GetGroupReportCommonGroupSql(Dictionary<byte, HashSet<string>> keyHashesByReportGroupType) => GetCommonIdsSql(CommonGroupTable, keyHashesByReportGroupType);

		public string GetGroupReportCommonGroupListSql(Dictionary<byte, HashSet<string>> keyHashesByReportGroupType) => GetCommonIdsSql(CommonGroupListTable, keyHashesByReportGroupType);

		public string GetCommonGroupIdsSql(IEnumerable<string> keyHashParameters)
		{
			return $"select CommonId, KeyHash from {CommonGroupTable.Name} where ReportGroupType = @ReportGroupType and {In("KeyHash", keyHashParameters)}";
		}

		public string GetCommonGroupListIdsSql(IEnumerable<string> keyHashParameters)
		{
			return $"select CommonId, KeyHash from {CommonGroupListTable.Name} where ReportGroupType = @ReportGroupType and {In("KeyHash", keyHashParameters)}";
		}

		public string UpdateCommonGroupSql(int index) => UpdateCommonSql(CommonGroupTable, index.ToString(CultureInfo.InvariantCulture));

		public string UpdateCommonGroupListSql() => UpdateCommonSql(CommonGroupListTable, "");

		private string GetCommonIdsSql(DbTable table, Dictionary<byte, HashSet<string>> keyHashesByReportGroupType)
		{
			// For {1: {A}, 3: {B, C}} this gives "(ReportGroupType = 1 and KeyHash in ('A')) or
			// (ReportGroupType = 3 and KeyHash in ('B', 'C'))".
			return $"select CommonId, ReportGroupType, KeyHash from {table.Name} where " +
				string.Join(" or ", keyHashesByReportGroupType.Select(kv => $"(ReportGroupType = {kv.Key} and KeyHash in ({Quote(kv.Value)}))"));
		}

		private string UpdateCommonSql(DbTable table, string suffix)
		{
			// Skip(1) assumes CommonId is the first column, since the where clause uses it; a
			// column named Key is written through the dialect's KeyColumn.
			return $"update {table.Name} set {string.Join(", ", table.Columns.Skip(1).Select(c => $"{Column(c.Name)} = @{c.Name}{suffix}"))} where CommonId = @CommonId{suffix}";
		}

		// time queries

		public string GetHourOfDayColumnSql(int shiftDayStart) => $"{HourOfDaySql("Hour", shiftDayStart)} Date";

		/// <summary>
		/// Always reads the tag tables; selectColumn can compute a value, such as
		/// GetHourOfDayColumnSql's Date, that groupByColumn then names.
		/// </summary>
		public string GetQueryTimesSql(IEnumerable<int> reportIds, string selectColumn, string groupByColumn, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> queryByTable,
			int[] commonIds, int[] hoursOfDay, DayOfWeek[] daysOfWeek, int shiftDayStart)
		{
			// Grouped outside, as not every database groups by a column named in the select list.
			return $"select sum(TotalSeconds), CommonId, {groupByColumn} from (select TotalSeconds, CommonId, {selectColumn ?? groupByColumn} " +
				$"from {GroupTimesSql(reportIds, (byte)ReportGroupType.Tag, queryByTable, shiftDayStart)}{Filter(commonIds, hoursOfDay, daysOfWeek, shiftDayStart)}) q group by CommonId, {groupByColumn}";
		}

		public string GetTotalHoursSql(IEnumerable<int> reportIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> queryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart)
		{
			// One total for all common ids, with only the hour-of-day and day-of-week filters.
			return $"select sum(TotalSeconds) from {GroupTimesSql(reportIds, reportGroupType, queryByTable, shiftDayStart)}{Filter(null, hoursOfDay, daysOfWeek, shiftDayStart)}";
		}

		public string GetTopGroupsSql(IEnumerable<int> reportIds, byte reportGroupType, int? maxResultCount, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> queryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart)
		{
			// A null maxResultCount adds no row limit; otherwise the dialect's limit follows the
			// order by.
			return $"select CommonId, sum(TotalSeconds) from {GroupTimesSql(reportIds, reportGroupType, queryByTable, shiftDayStart)}{Filter(null, hoursOfDay, daysOfWeek, shiftDayStart)} " +
				$"group by CommonId order by sum(TotalSeconds) desc{(maxResultCount == null ? "" : LimitSql(maxResultCount.Value))}";
		}

		public string GetTotalSecondsByReportIdsSql(IEnumerable<int> reportIds, int[] commonGroupIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> queryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart)
		{
			return $"select ReportId, sum(TotalSeconds) from {GroupTimesSql(reportIds, reportGroupType, queryByTable, shiftDayStart)}{Filter(commonGroupIds, hoursOfDay, daysOfWeek, shiftDayStart)} group by ReportId";
		}

		public string GetTotalSecondsByReportHourSql(IEnumerable<int> reportIds, int[] commonGroupIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> queryByTable)
		{
			// Passes a shift of 0 and no hour or day filters, so Hour is the stored hour.
			return $"select ReportId, Hour, sum(TotalSeconds) from {GroupTimesSql(reportIds, reportGroupType, queryByTable, 0)}{Filter(commonGroupIds, null, null, 0)} group by ReportId, Hour";
		}

		/// <summary>
		/// Seconds per common group and date bucket.
		/// </summary>
		public string GetTotalSecondsByReportDaySql(IEnumerable<int> reportIds, int[] commonGroupIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> queryByTable,
			GroupByTime dateType, DayOfWeek firstDayOfWeek, int[] hoursOfDay, int shiftDayStart)
		{
			// The inner query turns each hour into its date bucket, and the outer query sums per
			// common id and bucket.
			return $"select CommonId, Date, sum(TotalSeconds) from (select CommonId, {GetDateSql("Hour", dateType, firstDayOfWeek, shiftDayStart)} Date, TotalSeconds " +
				$"from {GroupTimesSql(reportIds, reportGroupType, queryByTable, shiftDayStart)}{Filter(commonGroupIds, hoursOfDay, null, shiftDayStart)}) q group by CommonId, Date";
		}

		/// <summary>
		/// The rows of every table to read, with its sign, the day of the week of their shifted
		/// hour, and only the asked hours.
		/// </summary>
		private string GroupTimesSql(IEnumerable<int> reportIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> queryByTable, int shiftDayStart)
		{
			// Report ids are joined as numbers, e.g. "1, 4".
			var ids = string.Join(", ", reportIds);
			// Union all keeps equal rows from different tables; a plain union would merge them and
			// drop their seconds from the sums.
			return "(" + string.Join(" union all ", queryByTable.Select(q =>
			{
				// Each key's time grouping picks its rule, and First throws when no rule has that
				// grouping.
				var rule = ActivityReportTimeTableRules.All.First(r => r.TimeGrouping == q.Key.TimeGrouping);
				// A null condition means every hour of the table is read.
				var hours = HourConditionBuilder.GetHourConditions(q.Value, false);
				// HourSign is written before TotalSeconds, so a minus sign makes that table's rows
				// count against the sums; DayOfWeek is computed here so Filter can test every
				// table alike.
				return $"select ReportId, Hour, {DayOfWeekSql(rule, shiftDayStart)} DayOfWeek, CommonId, {q.Key.HourSign}TotalSeconds TotalSeconds " +
					$"from {GroupTimeTable(rule, reportGroupType).Name} where ReportId in ({ids}){(hours == null ? "" : $" and ({hours})")}";
			})) + ") t";
		}

		private string Filter(int[] commonIds, int[] hoursOfDay, DayOfWeek[] daysOfWeek, int shiftDayStart)
		{
			var conditions = new List<string>();
			// A null commonIds array applies no common id filter.
			if (commonIds != null)
				conditions.Add($"CommonId in ({string.Join(", ", commonIds)})");
			// A list holding all 24 hours adds no condition; [9, 10, 11] gives an hour-of-day test
			// "in (9, 10, 11)".
			if (hoursOfDay != null && Enumerable.Range(0, 24).Except(hoursOfDay).Any())
				conditions.Add($"{HourOfDaySql("Hour", shiftDayStart)} in ({string.Join(", ", hoursOfDay)})");
			if (!daysOfWeek.IsAllDaysOfWeek())
				conditions.Add($"DayOfWeek in ({string.Join(", ", daysOfWeek.Select(d => (int)d))})");
			return conditions.Any() ? " where " + string.Join(" and ", conditions) : "";
		}

		// group time tables

		/// <summary>
		/// Adds the seconds to the rows the new group already has, then copies the others.
		/// </summary>
		public string CopyGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte oldReportGroupType, byte newReportGroupType)
		{
			// The update must run before the insert; in the other order the freshly inserted rows
			// would match the update too and get their seconds added twice. The old rows remain.
			var oldTable = GroupTimeTable(timeTableRule, oldReportGroupType);
			var newTable = GroupTimeTable(timeTableRule, newReportGroupType);
			// Ties each old row to the updated new row, matching day of week too for tables that
			// keep it.
			var sameHour = $"o.ReportId = {newTable.Name}.ReportId and o.Hour = {newTable.Name}.Hour{(timeTableRule.ContainsDayOfWeekColumn ? $" and o.DayOfWeek = {newTable.Name}.DayOfWeek" : "")} and o.CommonId = @OldCommonId";
			var existing = $"n.ReportId = o.ReportId and n.Hour = o.Hour{(timeTableRule.ContainsDayOfWeekColumn ? " and n.DayOfWeek = o.DayOfWeek" : "")} and n.CommonId = @NewCommonId";
			// The insert copies every column from the old row but puts @NewCommonId in place of
			// CommonId.
			var columns = newTable.Columns.Select(c => c.Name).ToArray();
			return $"update {newTable.Name} set TotalSeconds = TotalSeconds + (select o.TotalSeconds from {oldTable.Name} o where {sameHour}) " +
				$"where ReportId = @ReportId and CommonId = @NewCommonId and exists (select 1 from {oldTable.Name} o where {sameHour});" +
				$"insert into {newTable.Name}({string.Join(", ", columns)}) select {string.Join(", ", columns.Select(c => c == "CommonId" ? "@NewCommonId" : "o." + c))} from {oldTable.Name} o " +
				$"where o.ReportId = @ReportId and o.CommonId = @OldCommonId and not exists (select 1 from {newTable.Name} n where {existing})";
		}

		public string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
		{
			return $"delete from {GroupTimeTable(timeTableRule, reportGroupType).Name} where ReportId = @ReportId and CommonId = @CommonId";
		}

		public string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters)
		{
			// Adds the listed hours and, for tables with a DayOfWeek column, @DayOfWeek.
			return $"{DeleteGroupTimesSql(timeTableRule, reportGroupType)} and {In("Hour", hourParameters)}{DayOfWeekCondition(timeTableRule, "")}";
		}

		public string GetGroupTimeDuplicatesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
		{
			var table = GroupTimeTable(timeTableRule, reportGroupType).Name;
			// The fourth column exists only for tables with DayOfWeek, so readers must check the
			// rule.
			return timeTableRule.ContainsDayOfWeekColumn
				? $"select o.Hour, o.TotalSeconds, n.TotalSeconds, o.DayOfWeek from {table} o join {table} n on n.ReportId = o.ReportId and n.Hour = o.Hour and n.DayOfWeek = o.DayOfWeek and n.CommonId = @NewCommonId " +
				  "where o.ReportId = @ReportId and o.CommonId = @OldCommonId"
				: $"select o.Hour, o.TotalSeconds, n.TotalSeconds from {table} o join {table} n on n.ReportId = o.ReportId and n.Hour = o.Hour and n.CommonId = @NewCommonId " +
				  "where o.ReportId = @ReportId and o.CommonId = @OldCommonId";
		}

		public string MoveGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
		{
			// Only relabels rows, so an hour the new common id already had ends up with two rows;
			// GetGroupTimeDuplicatesSql finds those hours.
			return $"update {GroupTimeTable(timeTableRule, reportGroupType).Name} set CommonId = @NewCommonId where ReportId = @ReportId and CommonId = @OldCommonId";
		}

		public string GetGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters)
		{
			return $"select Hour, CommonId, TotalSeconds{(timeTableRule.ContainsDayOfWeekColumn ? ", DayOfWeek" : "")} from {GroupTimeTable(timeTableRule, reportGroupType).Name} " +
				$"where ReportId = @ReportId and {In("Hour", hourParameters)}{DayOfWeekCondition(timeTableRule, "")}";
		}

		public string DeleteGroupTimeSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int index)
		{
			// Every parameter, DayOfWeek included, takes the index suffix, so several deletes can
			// share one command.
			return $"delete from {GroupTimeTable(timeTableRule, reportGroupType).Name} where ReportId = @ReportId{index} and Hour = @Hour{index}" +
				$"{DayOfWeekCondition(timeTableRule, index.ToString(CultureInfo.InvariantCulture))} and CommonId = @CommonId{index}";
		}

		public DbQuery UpdateGroupTimeQuery(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int totalSeconds, int reportId, DateTime hour, int? dayOfWeek, int commonId)
		{
			// The four parameters the condition always uses; DayOfWeek is appended only with the
			// matching condition.
			var parameters = new[] { DbQueryParameter.Create("TotalSeconds", totalSeconds), DbQueryParameter.Create("ReportId", reportId), DbQueryParameter.Create("Hour", hour), DbQueryParameter.Create("CommonId", commonId) };
			return DbQuery.Create($"update {GroupTimeTable(timeTableRule, reportGroupType).Name} set TotalSeconds = @TotalSeconds where ReportId = @ReportId and Hour = @Hour" +
				$"{(dayOfWeek == null ? "" : " and DayOfWeek = @DayOfWeek")} and CommonId = @CommonId",
				dayOfWeek == null ? parameters : parameters.Append(DbQueryParameter.Create("DayOfWeek", dayOfWeek.Value)).ToArray());
		}

		private static string DayOfWeekCondition(ActivityReportTimeTableRule timeTableRule, string suffix) => timeTableRule.ContainsDayOfWeekColumn ? $" and DayOfWeek = @DayOfWeek{suffix}" : "";

		// helpers

		private string Select(DbTable table) => $"select {string.Join(", ", table.Columns.Select(c => Column(c.Name)))} from {table.Name}";

		/// <summary>
		/// Lets a dialect write the column named Key differently through KeyColumn.
		/// </summary>
		private string Column(string name) => name == "Key" ? KeyColumn : name;

		private static string In(string column, IEnumerable<string> parameters) => $"{column} in ({Parameters(parameters)})";

		/// <summary>
		/// Adds the @ sign to each bare parameter name.
		/// </summary>
		private static string Parameters(IEnumerable<string> parameters) => string.Join(", ", parameters.Select(p => "@" + p));

		/// <summary>
		/// Key hashes are Base32 text; quotes are doubled all the same.
		/// </summary>
		private static string Quote(IEnumerable<string> values) => string.Join(", ", values.Select(v => $"'{v.Replace("'", "''")}'"));

		// dialect

		protected virtual string KeyColumn => "Key";

		/// <summary>
		/// The literal compared with IsActive in the activity queries.
		/// </summary>
		protected virtual string True => "1";

		/// <summary>
		/// The leading space lets it follow the order by directly.
		/// </summary>
		protected virtual string LimitSql(int count) => $" limit {count}";

		protected abstract string ChunkedDeleteSql(string table, string condition, int count);

		/// <summary>
		/// The hour's index in a day that starts shiftDayStart hours after midnight.
		/// </summary>
		protected abstract string HourOfDaySql(string hourColumn, int shiftDayStart);

		/// <summary>
		/// The day of the week (0 = Sunday) of the shifted hour. The year table keeps the hour's
		/// own day, so an hour before the day start belongs to the day before.
		/// </summary>
		protected abstract string DayOfWeekSql(ActivityReportTimeTableRule timeTableRule, int shiftDayStart);

		/// <summary>
		/// The start of the day, week (from firstDayOfWeek), month or year that the hour falls in
		/// once moved back by shiftDayStart hours.
		/// </summary>
		public abstract string GetDateSql(string hourColumn, GroupByTime dateType, DayOfWeek firstDayOfWeek, int shiftDayStart);
	}
}
