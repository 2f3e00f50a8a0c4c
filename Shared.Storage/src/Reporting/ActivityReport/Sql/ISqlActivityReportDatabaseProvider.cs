/*
 * Declares the statements the activity report storage runs, grouped by the tables they touch:
 * per-report garbage collection, activities and their hour index, a report's group lists, the
 * common groups and group lists, summed time queries, and the per-hour group time tables. The
 * table members name the tables these statements use. In the time-table members, a rule and a
 * report group type together pick one table. Most members return SQL text whose parameters the
 * caller binds. UpdateGroupTimeQuery instead returns a query with its values already bound.
 */
using System;
using System.Collections.Generic;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    /// <summary>
    /// The activity report's SQL in one database's dialect. Parameter names are given without the
    /// @ sign; ids passed as values are written into the SQL.
    /// </summary>
    public interface ISqlActivityReportDatabaseProvider
    {
        /// <summary>
        /// The database the statements run against; the base provider leaves it to each database
        /// type.
        /// </summary>
        SqlConnectionInfo ConnectionInfo { get; }

        DbTable ActivityTable { get; }
        DbTable CommonGroupTable { get; }
        DbTable CommonGroupListTable { get; }
        DbTable ActivityTimeTableByHour();
        /// <summary>
        /// Gives one table per rule and report group type; the same pair picks the table in every
        /// time-table member below.
        /// </summary>
        DbTable GroupTimeTable(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);

        // garbage collection
        string CollectActivityGarbageSql();
        /// <summary>
        /// Deletes one report's rows from one time table only, so a full collection calls this once
        /// per rule and group type.
        /// </summary>
        string CollectTimeGarbageSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
        /// <summary>
        /// Removes common groups nothing refers to; unlike the activity and time collections it is
        /// not limited to one report.
        /// </summary>
        string ColllectCommonGroupGarbageSql();
        string CollectCommonGroupListGarbageSql();

        // activities
        string GetActivitySql();
        string GetActivitiesByIdsSql(IEnumerable<string> activityIdParameters);
        string GetActivitiesByGroupIdsSql(IEnumerable<string> groupIdParameters);
        string GetActivitiesByGroupListIdsSql(IEnumerable<string> groupListIdParameters);
        /// <summary>
        /// A null time leaves that side of the range open; with both null every activity of the
        /// reports is returned.
        /// </summary>
        string GetActivitiesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime, bool orderAscending = true);
        string GetActivityTimesSql(IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime);
        string GetActiveTimeActivitiesSql(IEnumerable<string> reportIdParameters, DateTime fromTime, DateTime toTime);
        string GetFirstLastActivitiesSql(IEnumerable<string> reportIdParameters, bool computerUsage);
        /// <summary>
        /// A null commonIdParameters drops the tag condition; inverse keeps activities outside the
        /// listed group lists instead.
        /// </summary>
        string GetFirstLastActivitiesFromTagsSql(IEnumerable<string> reportIdParameters, IEnumerable<string> commonIdParameters, bool inverse);
        string DeleteActivitySql();
        string UpdateActivitySql();
        string UpdateActivityNamesSql();
        string UpdateActivityCommonGroupIdsSql();
        string UpdateActivityCommonGroupListIdsSql();
        string ActivityTimeTableByHourDeleteSql();

        // group lists of a report
        string GetLatestGroupListSql(IEnumerable<string> reportIdParameters);
        string GetUsedGroupListIdsSql();
        string GetCommonGroupListIdMapSql();
        string GetGroupListUsageCountSql();
        string GetCommonGroupListUsageTimeSummarySql();

        // common groups and group lists
        string GetCommonGroupListSql(IEnumerable<string> keyStartParameters);
        /// <summary>
        /// These ids are written into the SQL as numbers, while the key-start overload binds one
        /// like pattern per parameter.
        /// </summary>
        string GetCommonGroupListSql(IEnumerable<int> commonIds);
        string GetGroupReportCommonGroupsSql(IEnumerable<string> keyHashes, byte reportGroupType);
        string GetGroupReportCommonGroupsSql(IEnumerable<int> commonIds);
        /// <summary>
        /// One statement covers several report group types, and each type is matched only against
        /// its own key hashes.
        /// </summary>
        string GetGroupReportCommonGroupSql(Dictionary<byte, HashSet<string>> keyHashesByReportGroupType);
        string GetGroupReportCommonGroupListSql(Dictionary<byte, HashSet<string>> keyHashesByReportGroupType);
        string GetCommonGroupIdsSql(IEnumerable<string> keyHashParameters);
        string GetCommonGroupListIdsSql(IEnumerable<string> keyHashParameters);
        /// <summary>
        /// The index is appended to every parameter name, so several of these updates can share one
        /// command.
        /// </summary>
        string UpdateCommonGroupSql(int index);
        string UpdateCommonGroupListSql();

        // time queries
        string GetHourOfDayColumnSql(int shiftDayStart);
        string GetDateSql(string hourColumn, GroupByTime dateType, DayOfWeek firstDayOfWeek, int shiftDayStart);
        /// <summary>
        /// Sums seconds per common id and groupByColumn over the tag time tables; a null
        /// selectColumn falls back to groupByColumn.
        /// </summary>
        string GetQueryTimesSql(IEnumerable<int> reportIds, string selectColumn, string groupByColumn, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> queryByTable, int[] commonIds, int[] hoursOfDay, DayOfWeek[] daysOfWeek, int shiftDayStart);
        string GetTotalHoursSql(IEnumerable<int> reportIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> queryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart);
        string GetTopGroupsSql(IEnumerable<int> reportIds, byte reportGroupType, int? maxResultCount, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> queryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart);
        string GetTotalSecondsByReportIdsSql(IEnumerable<int> reportIds, int[] commonGroupIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> queryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart);
        /// <summary>
        /// Groups by the stored hour, with no day shift and no hour-of-day or day-of-week filter.
        /// </summary>
        string GetTotalSecondsByReportHourSql(IEnumerable<int> reportIds, int[] commonGroupIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> queryByTable);
        string GetTotalSecondsByReportDaySql(IEnumerable<int> reportIds, int[] commonGroupIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> queryByTable, GroupByTime dateType, DayOfWeek firstDayOfWeek, int[] hoursOfDay, int shiftDayStart);

        // group time tables
        string CopyGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte oldReportGroupType, byte newReportGroupType);
        string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
        string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters);
        /// <summary>
        /// Lists the hours where both the old and the new common id have a row, matched on day of
        /// week too where the table keeps it.
        /// </summary>
        string GetGroupTimeDuplicatesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
        string MoveGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType);
        string GetGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters);
        string DeleteGroupTimeSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int index);
        /// <summary>
        /// DayOfWeek joins both the condition and the parameters only when dayOfWeek has a value.
        /// </summary>
        DbQuery UpdateGroupTimeQuery(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int totalSeconds, int reportId, DateTime hour, int? dayOfWeek, int commonId);
    }
}
