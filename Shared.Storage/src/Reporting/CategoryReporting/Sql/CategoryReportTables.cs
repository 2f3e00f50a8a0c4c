/*
 * Describes the SQL tables behind the category report. Each table's column list is fixed and
 * shared, and only the table name varies by a caller-given prefix. The columns follow
 * ReportCategory and ReportCategoryGroup, with Timestamp and Other stored as strings.
 */
using System;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.CategoryReporting.Sql
{
    public static class CategoryReportTables
    {
        static readonly DbColumn[] CategoryTableColumns =
        {
            DbColumn.Create<int>("CategoryId"),
            DbColumn.Create<string>("Name"),
            DbColumn.Create<DateTime>("UpdatedUtcTime"),
            DbColumn.Create<string>("Timestamp"),
            DbColumn.Create<string>("Other"),
        };

        public static DbTable CategoryTable(string tablePrefix)
        {
            // For example, the prefix "Rpt_" gives the table name "Rpt_Category".
            return DbTable.Create(tablePrefix + "Category", CategoryTableColumns);
        }

        /// <summary>
        /// KeyHash and Key of ReportCategoryGroup map to the columns GroupKeyHash and GroupKey; the
        /// other column names match the property names.
        /// </summary>
        static readonly DbColumn[] CategoryGroupTableColumns =
        {
            DbColumn.Create<string>("CategoryGroupId"),
            DbColumn.Create<byte>("ReportGroupType"),
            DbColumn.Create<string>("GroupKeyHash"),
            DbColumn.Create<string>("SchemaName"),
            DbColumn.Create<string>("GroupKey"),
            DbColumn.Create<int>("CategoryId"),
            DbColumn.Create<DateTime>("UpdatedUtcTime"),
            DbColumn.Create<string>("Timestamp"),
            DbColumn.Create<string>("Other"),
        };

        public static DbTable CategoryGroupTable(string tablePrefix)
        {
            return DbTable.Create(tablePrefix + "CategoryGroup", CategoryGroupTableColumns);
        }
    }
}
