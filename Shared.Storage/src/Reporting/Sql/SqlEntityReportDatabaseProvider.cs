/*
 * Builds the SQL text for the four entity tables of a report: timeline, folders, groups and group
 * lists. Each table's columns are declared once in the constructor. Select, update and delete
 * statements share three helpers, and every statement is limited to the rows of @ReportId. Select
 * and delete can add an "in" list over parameter names the caller passes without the "@". Update
 * sets every column except ReportId and the id column. Every column name goes through Column, so a
 * subclass can rename Key. Callers bind @ReportId and all other named parameters themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases;
using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.Reporting.Sql
{
    /// <summary>
    /// Entity SQL that SQLite and PostgreSQL accept; a database that quotes the Key column
    /// overrides KeyColumn. A null id list means all rows.
    /// </summary>
    public class SqlEntityReportDatabaseProvider : ISqlEntityReportDatabaseProvider
    {
        /// <summary>
        /// The order of the columns matters beyond the schema. UpdateRowsAsync in
        /// SqlReportDatabaseHelper pairs table.Columns[i] with row.Values[i], so rows must be built
        /// in this order. The group table is the one shared with ActivityReportTables, and the
        /// other three are declared here.
        /// </summary>
        public SqlEntityReportDatabaseProvider(string tablePrefix)
        {
            TimelineTable = DbTable.Create($"{tablePrefix}Timeline",
                DbColumn.Create<int>("ReportId"), DbColumn.Create<string>("TimelineKey"), DbColumn.Create<string>("PublishKey"), DbColumn.Create<string>("Name"),
                DbColumn.Create<string>("SchemaName"), DbColumn.Create<string>("SchemaVersion"), DbColumn.Create<string>("BaseSchemaName"), DbColumn.Create<string>("BaseSchemaVersion"),
                DbColumn.Create<int>("OwnerId"), DbColumn.Create<string>("EnvironmentId"), DbColumn.Create<string>("Other"));
            FolderTable = DbTable.Create($"{tablePrefix}Folder",
                DbColumn.Create<int>("ReportId"), DbColumn.Create<int>("FolderId"), DbColumn.Create<string>("Key"), DbColumn.Create<string>("Name"), DbColumn.Create<string>("Color"),
                DbColumn.Create<string>("SourceId"), DbColumn.Create<int>("CurrentChangeSequence"), DbColumn.Create<int>("CurrentChangeRandomValue"), DbColumn.Create<string>("Other"));
            GroupTable = ActivityReportTables.GroupTable(tablePrefix);
            GroupListTable = DbTable.Create($"{tablePrefix}GroupList",
                DbColumn.Create<int>("ReportId"), DbColumn.Create<int>("GroupListId"), DbColumn.Create<int>("ReportGroupType"), DbColumn.Create<string>("KeyHash"),
                DbColumn.Create<string>("Key"), DbColumn.Create<string>("Name"), DbColumn.Create<string>("Color"), DbColumn.Create<bool>("IsBillable"), DbColumn.Create<string>("GroupIds"),
                DbColumn.Create<int>("CommonId"), DbColumn.Create<string>("SourceId"), DbColumn.Create<int>("CurrentChangeSequence"), DbColumn.Create<int>("CurrentChangeRandomValue"),
                DbColumn.Create<string>("Other"));
        }

        public DbTable TimelineTable { get; }
        public DbTable FolderTable { get; }
        public DbTable GroupTable { get; }
        public DbTable GroupListTable { get; }

        protected virtual string KeyColumn => "Key";

        public string GetTimelineSql() => Select(TimelineTable, null, null);

        /// <summary>
        /// The timeline row is matched by TimelineKey within the report.
        /// </summary>
        public string UpdateTimelineSql() => Update(TimelineTable, "TimelineKey");

        public string GetFoldersSql(IEnumerable<string> folderIdParameters) => Select(FolderTable, "FolderId", folderIdParameters);

        public string UpdateFolderSql() => Update(FolderTable, "FolderId");

        public string DeleteFoldersSql(IEnumerable<string> folderIdParameters) => Delete(FolderTable, "FolderId", folderIdParameters);

        public string GetGroupsSql(IEnumerable<string> groupIdParameters) => Select(GroupTable, "GroupId", groupIdParameters);

        /// <summary>
        /// Selects groups of the report by KeyHash instead of by id, using the same "in" list form.
        /// </summary>
        public string GetGroupsByKeyHashSql(IEnumerable<string> keyHashParameters) => Select(GroupTable, "KeyHash", keyHashParameters);

        public string UpdateGroupSql() => Update(GroupTable, "GroupId");

        public string DeleteGroupsSql(IEnumerable<string> groupIdParameters) => Delete(GroupTable, "GroupId", groupIdParameters);

        public string GetGroupListsSql(IEnumerable<string> groupListIdParameters) => Select(GroupListTable, "GroupListId", groupListIdParameters);

        public string GetGroupListsByKeyHashSql(IEnumerable<string> keyHashParameters) => Select(GroupListTable, "KeyHash", keyHashParameters);

        public string UpdateGroupListSql() => Update(GroupListTable, "GroupListId");

        public string DeleteGroupListsSql(IEnumerable<string> groupListIdParameters) => Delete(GroupListTable, "GroupListId", groupListIdParameters);

        public IEnumerable<string> CollectGarbageSql()
        {
            // Yields one statement per table, each removing every row of @ReportId. The Report row
            // itself is left alone.
            return new[] { TimelineTable, FolderTable, GroupTable, GroupListTable }.Select(t => $"delete from {t.Name} where ReportId = @ReportId");
        }

        /// <summary>
        /// Only a column named exactly "Key" is mapped through KeyColumn; all other names pass
        /// through unchanged.
        /// </summary>
        private string Column(DbColumn column) => column.Name == "Key" ? KeyColumn : column.Name;

        private string Select(DbTable table, string idColumn, IEnumerable<string> idParameters)
        {
            // For example, FolderTable with "FolderId" and parameters Id0 and Id1 gives "select
            // ReportId, FolderId, Key, … from <prefix>Folder where ReportId = @ReportId and
            // FolderId in (@Id0, @Id1)".
            return $"select {string.Join(", ", table.Columns.Select(Column))} from {table.Name} where ReportId = @ReportId{In(idColumn, idParameters)}";
        }

        /// <summary>
        /// Sets every column from the parameter of the same name, for the row with @ReportId and
        /// the id column's parameter.
        /// </summary>
        private string Update(DbTable table, string idColumn)
        {
            // For FolderTable and "FolderId" this gives "update <prefix>Folder set Key = @Key,
            // Name = @Name, … where ReportId = @ReportId and FolderId = @FolderId". Column names
            // go through Column, but parameter names keep the raw column name.
            return $"update {table.Name} set {string.Join(", ", table.Columns.Where(c => c.Name != "ReportId" && c.Name != idColumn).Select(c => $"{Column(c)} = @{c.Name}"))} " +
                   $"where ReportId = @ReportId and {idColumn} = @{idColumn}";
        }

        private string Delete(DbTable table, string idColumn, IEnumerable<string> idParameters)
        {
            // With a null list this deletes every row of the report in the table.
            return $"delete from {table.Name} where ReportId = @ReportId{In(idColumn, idParameters)}";
        }

        private static string In(string column, IEnumerable<string> parameters)
        {
            // A null list adds no condition. Otherwise each name gets an "@" prefix, so callers
            // pass names like "Id0", not "@Id0".
            return parameters == null ? "" : $" and {column} in ({string.Join(", ", parameters.Select(p => "@" + p))})";
        }
    }
}
