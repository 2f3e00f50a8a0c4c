/*
 * Reads and removes the rows of reports with a single report name, given at construction, in a SQL
 * database. The report itself is found through SqlReportingDatabase by that name and a timeline's
 * publish key. Its timeline, folder, group and group-list rows are then read with SQL from the
 * provider, limited to the report's id. The static To* readers and ToRow writers fix the column
 * layout in both directions, with the report id in column 0. Deleting only marks a report;
 * CollectGarbageAsync later removes its rows in one transaction.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Json;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.Reporting.Sql
{
    public class SqlEntityReportDatabase : IEntityReportDatabase
    {
        private readonly string _reportName;
        private readonly ISqlDatabase _database;
        private readonly SqlReportingDatabase _reportingDatabase;
        private readonly ISqlEntityReportDatabaseProvider _provider;

        public SqlEntityReportDatabase(string reportName, ISqlDatabase database, SqlReportingDatabase reportingDatabase, ISqlEntityReportDatabaseProvider provider, SqlEntityReportCache cache)
        {
            _reportName = reportName;
            _database = database;
            _reportingDatabase = reportingDatabase;
            _provider = provider;
        }

        /// <summary>
        /// Opens a connection for each call and disposes it before returning; only the Report of
        /// each entry is returned.
        /// </summary>
        public async Task<Report[]> GetReportsAsync(CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return (await _reportingDatabase.GetReportsAsync(connection, _reportName, cancellationToken).ConfigureAwait(false)).Select(r => r.Report).ToArray();
            }
        }

        public async Task<Report> GetReportAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return (await _reportingDatabase.GetReportAsync(connection, _reportName, timelinePublishKey, cancellationToken).ConfigureAwait(false))?.Report;
            }
        }

        /// <summary>
        /// Only marks the report; its rows stay until CollectGarbageAsync runs the provider's
        /// statements for its report id.
        /// </summary>
        public async Task DeleteReportAsync(string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                await _reportingDatabase.MarkReportForDeletionAsync(connection, _reportName, timelinePublishKey, timestamp, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<ReportTimeline> GetTimelineAsync(Report report, CancellationToken cancellationToken)
        {
            // A report without a stamp gives no timeline, and no query is run.
            if (report?.Timestamp == null)
                return null;
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // SingleOrDefault gives null when the report has no timeline row and throws when
                // it has more than one.
                return connection.EnumerateValues(_provider.GetTimelineSql(), DbQueryParameter.Create("ReportId", report.ReportId)).Select(ToTimeline).SingleOrDefault();
            }
        }

        public Task<ReportFolder[]> GetFoldersAsync(string timelinePublishKey, int[] folderIds, CancellationToken cancellationToken)
        {
            return GetAsync(timelinePublishKey, folderIds, _provider.GetFoldersSql, ToFolder, cancellationToken);
        }

        public Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            // The type arguments are spelled out because a null ids argument gives nothing to
            // infer TId from; null means all rows.
            return GetAsync<int, ReportGroup>(timelinePublishKey, null, _provider.GetGroupsSql, ToGroup, cancellationToken);
        }

        public Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken)
        {
            return GetAsync(timelinePublishKey, groupIds, _provider.GetGroupsSql, ToGroup, cancellationToken);
        }

        public async Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, string[] keys, CancellationToken cancellationToken)
        {
            // Rows are found by hash, which is taken of the upper-cased key. They are then kept
            // only when their key equals one of the given keys ignoring case, so rows of other
            // keys with the same hash drop out. Example: keys ["Word"] also find a stored "WORD".
            return (await GetAsync(timelinePublishKey, keys.Select(ReportHelper.CreateKeyHash).ToArray(), _provider.GetGroupsByKeyHashSql, ToGroup, cancellationToken).ConfigureAwait(false))
                .Where(g => keys.Contains(g.Key, StringComparer.OrdinalIgnoreCase)).ToArray();
        }

        public Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            return GetAsync<int, ReportGroupList>(timelinePublishKey, null, _provider.GetGroupListsSql, ToGroupList, cancellationToken);
        }

        public Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, int[] groupListIds, CancellationToken cancellationToken)
        {
            return GetAsync(timelinePublishKey, groupListIds, _provider.GetGroupListsSql, ToGroupList, cancellationToken);
        }

        public async Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, string[] keys, CancellationToken cancellationToken)
        {
            return (await GetAsync(timelinePublishKey, keys.Select(ReportHelper.CreateKeyHash).ToArray(), _provider.GetGroupListsByKeyHashSql, ToGroupList, cancellationToken).ConfigureAwait(false))
                .Where(gl => keys.Contains(gl.Key, StringComparer.OrdinalIgnoreCase)).ToArray();
        }

        public async Task<ReportGroupList[]> GetGroupListsContainingGroupIdsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken)
        {
            // Reads every group list of the report and filters them in memory. A list matches when
            // it holds at least one of the ids, so an empty groupIds matches none.
            return (await GetGroupListsAsync(timelinePublishKey, cancellationToken).ConfigureAwait(false)).Where(gl => gl.GroupIds.Intersect(groupIds).Any()).ToArray();
        }

        /// <summary>
        /// Removes the rows of a report marked for deletion.
        /// </summary>
        public async Task CollectGarbageAsync(int reportId, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // All statements run in one transaction and are committed together, each limited
                // by the same ReportId parameter.
                await transaction.ExecuteNonQueryAsync(_provider.CollectGarbageSql().Select(sql => DbQuery.Create(sql, DbQueryParameter.Create("ReportId", reportId))), cancellationToken).ConfigureAwait(false);
                transaction.Commit();
            }
        }

        /// <summary>
        /// The rows of the timeline's report with the given ids (in batches), or all rows when ids
        /// is null; none when the timeline has no report.
        /// </summary>
        private async Task<T[]> GetAsync<TId, T>(string timelinePublishKey, TId[] ids, Func<string[], string> getSql, Func<object[], T> create, CancellationToken cancellationToken)
        {
            // The results are turned into arrays inside this using block, so all rows are read
            // while the connection is open.
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var report = await _reportingDatabase.GetReportAsync(connection, _reportName, timelinePublishKey, cancellationToken).ConfigureAwait(false);
                // Empty ids return nothing without a query, while null ids fall through to read
                // all rows; a timeline with no report also gives nothing.
                if (report == null || ids?.Length == 0)
                    return new T[0];
                var reportId = DbQueryParameter.Create("ReportId", report.ReportId);
                if (ids == null)
                    return connection.EnumerateValues(getSql(null), reportId).Select(create).ToArray();
                // Duplicate ids are removed before batching. Parameters are named Id0, Id1 and so
                // on within each batch, with ReportId added last. Example: ids 5, 9, 5 with a
                // batch size of one give two queries, each with the single parameter Id0.
                return ids.Distinct().Batch(SqlSettings.ParameterBatchSize)
                    .SelectMany(batch =>
                    {
                        var parameters = batch.Select((id, i) => DbQueryParameter.Create("Id" + i, id)).ToArray();
                        return connection.EnumerateValues(getSql(parameters.Select(p => p.Name).ToArray()), parameters.Append(reportId).ToArray());
                    })
                    .Select(create)
                    .ToArray();
            }
        }

        /// <summary>
        /// Column 0 holds the report id, which the readers skip; the other indexes follow the order
        /// the matching ToRow writes. Version.Parse throws on a missing or malformed version.
        /// </summary>
        internal static ReportTimeline ToTimeline(object[] r) => new ReportTimeline
        {
            TimelineKey = r[1].AsString(),
            PublishKey = r[2].AsString(),
            Name = r[3].AsString(),
            SchemaName = r[4].AsString(),
            SchemaVersion = Version.Parse(r[5].AsString()),
            BaseSchemaName = r[6].AsString(),
            BaseSchemaVersion = Version.Parse(r[7].AsString()),
            OwnerId = r[8].AsInt32(),
            EnvironmentId = r[9].AsString(),
            Other = ToOther(r[10])
        };

        /// <summary>
        /// The change id is rebuilt from two int columns, in the order ToRow writes Sequence and
        /// RandomValue.
        /// </summary>
        internal static ReportFolder ToFolder(object[] r) => new ReportFolder
        {
            FolderId = r[1].AsInt32(),
            Key = r[2].AsString(),
            Name = r[3].AsString(),
            Color = r[4].AsString(),
            SourceId = r[5].AsString(),
            CurrentChangeId = new RandomSequence(r[6].AsInt32(), r[7].AsInt32()),
            Other = ToOther(r[8])
        };

        /// <summary>
        /// Null SkipColor and IsBillable read as false, a null CommonId as 0 and null icons as
        /// null; other icon values are cast to byte[].
        /// </summary>
        internal static ReportGroup ToGroup(object[] r) => new ReportGroup
        {
            GroupId = r[1].AsInt32(),
            ReportGroupType = r[2].AsByte(),
            KeyHash = r[3].AsString(),
            Key = r[4].AsString(),
            Name = r[5].AsString(),
            Color = r[6].AsString(),
            SkipColor = r[7].AsNullableBoolean() ?? false,
            Icon16 = r[8].IsNull() ? null : (byte[])r[8],
            Icon32 = r[9].IsNull() ? null : (byte[])r[9],
            FolderId = r[10].AsNullableInt32(),
            GroupType = r[11].AsString(),
            IsBillable = r[12].AsNullableBoolean() ?? false,
            CommonId = r[13].AsNullableInt32() ?? 0,
            SourceId = r[14].AsString(),
            CurrentChangeId = new RandomSequence(r[15].AsInt32(), r[16].AsInt32()),
            Other = ToOther(r[17])
        };

        /// <summary>
        /// GroupIds is stored as JSON text, for example "[3,7]" for groups 3 and 7; the other null
        /// defaults match ToGroup.
        /// </summary>
        internal static ReportGroupList ToGroupList(object[] r) => new ReportGroupList
        {
            GroupListId = r[1].AsInt32(),
            ReportGroupType = r[2].AsByte(),
            KeyHash = r[3].AsString(),
            Key = r[4].AsString(),
            Name = r[5].AsString(),
            Color = r[6].AsString(),
            IsBillable = r[7].AsNullableBoolean() ?? false,
            GroupIds = JsonConvert.DeserializeObject<int[]>(r[8].AsString()),
            CommonId = r[9].AsNullableInt32() ?? 0,
            SourceId = r[10].AsString(),
            CurrentChangeId = new RandomSequence(r[11].AsInt32(), r[12].AsInt32()),
            Other = ToOther(r[13])
        };

        /// <summary>
        /// Writes the report id first, then the values in the column order the readers index.
        /// </summary>
        internal static DbRow ToRow(int reportId, ReportTimeline t) => DbRow.Create(reportId, t.TimelineKey, t.PublishKey, t.Name, t.SchemaName, t.SchemaVersion.ToString(),
            t.BaseSchemaName, t.BaseSchemaVersion.ToString(), t.OwnerId, t.EnvironmentId, FromOther(t.Other));

        internal static DbRow ToRow(int reportId, ReportFolder f) => DbRow.Create(reportId, f.FolderId, f.Key, f.Name, f.Color, f.SourceId,
            f.CurrentChangeId.Sequence, f.CurrentChangeId.RandomValue, FromOther(f.Other));

        /// <summary>
        /// The group type byte is written as an int, and a CommonId of 0 as null, which ToGroup
        /// reads back as 0.
        /// </summary>
        internal static DbRow ToRow(int reportId, ReportGroup g) => DbRow.Create(reportId, g.GroupId, (int)g.ReportGroupType, g.KeyHash, g.Key, g.Name, g.Color, g.SkipColor,
            g.Icon16, g.Icon32, g.FolderId, g.GroupType, g.IsBillable, g.CommonId == 0 ? (int?)null : g.CommonId, g.SourceId,
            g.CurrentChangeId.Sequence, g.CurrentChangeId.RandomValue, FromOther(g.Other));

        internal static DbRow ToRow(int reportId, ReportGroupList gl) => DbRow.Create(reportId, gl.GroupListId, (int)gl.ReportGroupType, gl.KeyHash, gl.Key, gl.Name, gl.Color,
            gl.IsBillable, JsonConvert.SerializeObject(gl.GroupIds), gl.CommonId == 0 ? (int?)null : gl.CommonId, gl.SourceId,
            gl.CurrentChangeId.Sequence, gl.CurrentChangeId.RandomValue, FromOther(gl.Other));

        /// <summary>
        /// A null column gives an empty object instead of null.
        /// </summary>
        private static ExpandoObject ToOther(object value) => value.IsNull() ? new ExpandoObject() : JsonConvert.DeserializeObject<ExpandoObject>(value.AsString());

        /// <summary>
        /// A null Other is written as an empty JSON object rather than as a null column.
        /// </summary>
        private static string FromOther(ExpandoObject other) => JsonConvert.SerializeObject(other ?? new ExpandoObject(), JsonSettings.Default);
    }
}
