/*
 * Defines the schemas of the activity report tables. Each factory pairs a table name, built from a
 * caller-supplied prefix, with a fixed column list. Group time tables take their name from the
 * group type and the time grouping, and use one of two column layouts depending on whether the
 * rule asks for a day-of-week column. The column arrays are static instances reused by every table
 * built from them, while the common group and common group list tables create fresh columns on
 * each call. Unknown group types or time groupings throw instead of producing a name.
 */
using System;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public static class ActivityReportTables
    {
        /// <summary>
        /// Columns of the per-report activity table; each activity refers to its group and group
        /// list as well as to their common ids.
        /// </summary>
        private static readonly DbColumn[] ActivityTableColumns =
        {
            DbColumn.Create<int>("ReportId"),
            DbColumn.Create<int>("ActivityId"),
            DbColumn.Create<string>("Name"),
            DbColumn.Create<int>("GroupId"),
            DbColumn.Create<int>("CommonGroupId"),
            DbColumn.Create<int>("GroupListId"),
            DbColumn.Create<int>("CommonGroupListId"),
            DbColumn.Create<bool>("IsActive"),
            DbColumn.Create<bool>("IsBillable"),
            DbColumn.Create<DateTime>("StartLocalTime"),
            DbColumn.Create<DateTime>("StartUtcTime"),
            DbColumn.Create<DateTime>("EndLocalTime"),
            DbColumn.Create<DateTime>("EndUtcTime"),
            DbColumn.Create<string>("Notes"),
            DbColumn.Create<int>("RelatedActivityId"),
            DbColumn.Create<string>("SourceId"),
            DbColumn.Create<int>("CurrentChangeSequence"),
            DbColumn.Create<int>("CurrentChangeRandomValue"),
            DbColumn.Create<string>("Other")
        };

        private static readonly DbColumn[] ActivityTimeTableColumns =
        {
            DbColumn.Create<int>("ReportId"),
            DbColumn.Create<DateTime>("Hour"),
            DbColumn.Create<int>("ActivityId")
        };

        /// <summary>
        /// Columns of the per-report group table; CommonId shares its name with the id column of
        /// the common group table.
        /// </summary>
        private static readonly DbColumn[] GroupTableColumns =
        {
            DbColumn.Create<int>("ReportId"),
            DbColumn.Create<int>("GroupId"),
            DbColumn.Create<int>("ReportGroupType"),
            DbColumn.Create<string>("KeyHash"),
            DbColumn.Create<string>("Key"),
            DbColumn.Create<string>("Name"),
            DbColumn.Create<string>("Color"),
            DbColumn.Create<bool>("SkipColor"),
            DbColumn.Create<byte[]>("Icon16"),
            DbColumn.Create<byte[]>("Icon32"),
            DbColumn.Create<int>("FolderId"),
            DbColumn.Create<string>("GroupType"),
            DbColumn.Create<bool>("IsBillable"),
            DbColumn.Create<int>("CommonId"),
            DbColumn.Create<string>("SourceId"),
            DbColumn.Create<int>("CurrentChangeSequence"),
            DbColumn.Create<int>("CurrentChangeRandomValue"),
            DbColumn.Create<string>("Other")
        };

        /// <summary>
        /// Layout for time tables whose rule includes a day-of-week column; the next array is
        /// identical except that it has no DayOfWeek.
        /// </summary>
        private static readonly DbColumn[] GroupTimeWithDayOfWeekTableColumns =
        {
            DbColumn.Create<int>("ReportId"),
            DbColumn.Create<DateTime>("Hour"),
            DbColumn.Create<int>("DayOfWeek"),
            DbColumn.Create<int>("CommonId"),
            DbColumn.Create<int>("TotalSeconds")
        };

        private static readonly DbColumn[] GroupTimeWithoutDayOfWeekTableColumns =
        {
            DbColumn.Create<int>("ReportId"),
            DbColumn.Create<DateTime>("Hour"),
            DbColumn.Create<int>("CommonId"),
            DbColumn.Create<int>("TotalSeconds")
        };

        /// <summary>
        /// With the prefix Ar_ this gives the table name Ar_Activity.
        /// </summary>
        public static DbTable ActivityTable(string tablePrefix)
        {
            return DbTable.Create($"{tablePrefix}Activity", ActivityTableColumns);
        }

        public static DbTable ActivityTimeTable(string tablePrefix)
        {
            return DbTable.Create(GetActivityTimeTableName(tablePrefix), ActivityTimeTableColumns);
        }

        /// <summary>
        /// The name is exposed on its own so that SQL text needing only the name gets the same
        /// string as the schema, for example Ar_ActivityByHour for the prefix Ar_.
        /// </summary>
        public static string GetActivityTimeTableName(string tablePrefix)
        {
            return $"{tablePrefix}ActivityByHour";
        }

        /// <summary>
        /// Builds new columns on each call rather than sharing an array, and includes Icon16,
        /// Icon32 and GroupType, which the common group list table does not have.
        /// </summary>
        public static DbTable CommonGroupTable(string tablePrefix)
        {
            return DbTable.Create($"{tablePrefix}CommonGroup",
                DbColumn.Create<int>("CommonId"),
                DbColumn.Create<int>("ReportGroupType"),
                DbColumn.Create<string>("KeyHash"),
                DbColumn.Create<string>("GroupType"),
                DbColumn.Create<string>("Key"),
                DbColumn.Create<string>("Name"),
                DbColumn.Create<string>("Color"),
                DbColumn.Create<byte[]>("Icon16"),
                DbColumn.Create<byte[]>("Icon32"),
                DbColumn.Create<bool>("IsBillable"),
                DbColumn.Create<string>("UpperKey"));
        }

        public static DbTable CommonGroupListTable(string tablePrefix)
        {
            return DbTable.Create($"{tablePrefix}CommonGroupList",
                DbColumn.Create<int>("CommonId"),
                DbColumn.Create<int>("ReportGroupType"),
                DbColumn.Create<string>("KeyHash"),
                DbColumn.Create<string>("Key"),
                DbColumn.Create<string>("Name"),
                DbColumn.Create<string>("Color"),
                DbColumn.Create<bool>("IsBillable"),
                DbColumn.Create<string>("UpperKey"));
        }

        public static DbTable GroupTable(string tablePrefix)
        {
            return DbTable.Create($"{tablePrefix}Group", GroupTableColumns);
        }

        /// <summary>
        /// For example, the prefix Ar_ with Tag and Day gives Ar_TagListByDay, and Application with
        /// Year gives Ar_ApplicationByYear.
        /// </summary>
        public static string GetGroupTimeTableName(string tablePrefix, ActivityReportTimeGrouping timeGrouping, byte reportGroupType)
        {
            return $"{tablePrefix}{GetGroupTimeTableGroupTypeName(reportGroupType)}By{GetGroupTimeTableTimeGroupingName(timeGrouping)}";
        }

        /// <summary>
        /// The rule supplies both the time grouping used in the name and whether the DayOfWeek
        /// column is present.
        /// </summary>
        public static DbTable GroupTimeTable(string tablePrefix, ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return DbTable.Create(
                GetGroupTimeTableName(tablePrefix, timeTableRule.TimeGrouping, reportGroupType),
                timeTableRule.ContainsDayOfWeekColumn ? GroupTimeWithDayOfWeekTableColumns : GroupTimeWithoutDayOfWeekTableColumns);
        }

        /// <summary>
        /// Casts the byte to ReportGroupType and maps only these four members to a name, with Tag
        /// becoming TagList rather than Tag; any other byte throws ArgumentOutOfRangeException.
        /// </summary>
        private static string GetGroupTimeTableGroupTypeName(byte reportGroupType)
        {
            switch ((ReportGroupType)reportGroupType)
            {
                case ReportGroupType.Application:
                    return "Application";
                case ReportGroupType.Document:
                    return "Document";
                case ReportGroupType.WebSite:
                    return "WebSite";
                case ReportGroupType.Tag:
                    return "TagList";
                default:
                    throw new ArgumentOutOfRangeException(nameof(reportGroupType), reportGroupType, null);
            }
        }

        /// <summary>
        /// Only Day and Year have time tables here; any other grouping throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static string GetGroupTimeTableTimeGroupingName(ActivityReportTimeGrouping timeGrouping)
        {
            switch (timeGrouping)
            {
                case ActivityReportTimeGrouping.Day:
                    return "Day";
                case ActivityReportTimeGrouping.Year:
                    return "Year";
                default:
                    throw new ArgumentOutOfRangeException(nameof(timeGrouping), timeGrouping, null);
            }
        }
    }
}
