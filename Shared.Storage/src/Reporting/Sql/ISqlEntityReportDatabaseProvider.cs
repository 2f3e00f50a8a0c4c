using System.Collections.Generic;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.Sql
{
    /// <summary>
    /// The SQL of a report's timeline, folder, group and group-list tables. Every statement is
    /// limited to @ReportId; id and key-hash parameter names are given without @.
    /// </summary>
    public interface ISqlEntityReportDatabaseProvider
    {
        DbTable TimelineTable { get; }
        DbTable FolderTable { get; }
        DbTable GroupTable { get; }
        DbTable GroupListTable { get; }

        string GetTimelineSql();
        string UpdateTimelineSql();

        string GetFoldersSql(IEnumerable<string> folderIdParameters);
        string UpdateFolderSql();
        string DeleteFoldersSql(IEnumerable<string> folderIdParameters);

        string GetGroupsSql(IEnumerable<string> groupIdParameters);
        string GetGroupsByKeyHashSql(IEnumerable<string> keyHashParameters);
        string UpdateGroupSql();
        string DeleteGroupsSql(IEnumerable<string> groupIdParameters);

        string GetGroupListsSql(IEnumerable<string> groupListIdParameters);
        string GetGroupListsByKeyHashSql(IEnumerable<string> keyHashParameters);
        string UpdateGroupListSql();
        string DeleteGroupListsSql(IEnumerable<string> groupListIdParameters);

        /// <summary>
        /// Removes all rows of @ReportId from every table of this provider.
        /// </summary>
        IEnumerable<string> CollectGarbageSql();
    }
}
