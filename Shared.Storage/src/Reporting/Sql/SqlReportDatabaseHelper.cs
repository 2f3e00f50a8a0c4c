/*
 * Applies one ReportUpdate to the entity tables inside a transaction that the caller owns and
 * commits; this class never commits it. It first saves the report row through
 * SqlReportingDatabase, which gives the report id that every entity row is stored under. Next it
 * creates or updates the timeline. Then, for folders, groups and group lists in turn, it deletes,
 * then updates, then inserts. Each row update must change exactly one row, or it throws
 * DBConcurrencyException. The returned SqlReport carries the new report stamp.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.Sql
{
    /// <summary>
    /// Writes one report update's report row, timeline, folders, groups and group lists inside
    /// the caller's transaction. The saved report is announced after the transaction commits.
    /// </summary>
    public class SqlReportDatabaseHelper
    {
        private readonly IDatabaseTransaction _transaction;
        private readonly SqlReportingDatabase _reportingDatabase;
        private readonly ISqlEntityReportDatabaseProvider _provider;
        private readonly string _reportName;
        private readonly ReportUpdate _update;
        private readonly SqlEntityReportCache _cache;

        public SqlReportDatabaseHelper(IDatabaseTransaction transaction, SqlReportingDatabase reportingDatabase, ISqlEntityReportDatabaseProvider provider, string reportName, ReportUpdate update, SqlEntityReportCache cache)
        {
            _transaction = transaction;
            _reportingDatabase = reportingDatabase;
            _provider = provider;
            _reportName = reportName;
            _update = update;
            _cache = cache;
        }

        /// <summary>
        /// A stamped update keeps the stored subscription position: the active report is read in
        /// the same transaction and its position is copied. SaveReportAsync then uses
        /// NewSubscriptionPosition instead when that is set. A new report (Timestamp null) starts
        /// with no position.
        /// </summary>
        public async Task<SqlReport> UpdateAsync(CancellationToken cancellationToken)
        {
            var report = new Report
            {
                ReportName = _reportName,
                TimelinePublishKey = _update.TimelinePublishKey,
                TimelineKey = _update.TimelineKey,
                SubscriptionKey = _update.SubscriptionKey,
                SubscriptionPosition = _update.Timestamp == null ? null : (await _reportingDatabase.GetReportAsync(_transaction, _reportName, _update.TimelinePublishKey, cancellationToken).ConfigureAwait(false))?.Report.SubscriptionPosition,
                Timestamp = _update.Timestamp
            };
            // If the stamp is stale, SaveReportAsync throws here, before any entity row is
            // written. The id taken from the re-read row is the one every row below is stored
            // under.
            var saved = await _reportingDatabase.SaveReportAsync(_transaction, _reportName, report, _update.NewSubscriptionPosition, cancellationToken).ConfigureAwait(false);
            var reportId = saved.ReportId;

            // CreateTimeline and UpdateTimeline are checked separately, so one update may carry
            // either of them, both, or neither.
            if (_update.CreateTimeline != null)
                await _transaction.InsertRowsAsync(_provider.TimelineTable, new[] { SqlEntityReportDatabase.ToRow(reportId, _update.CreateTimeline) }, cancellationToken).ConfigureAwait(false);
            if (_update.UpdateTimeline != null)
                await UpdateRowsAsync(_provider.TimelineTable, _provider.UpdateTimelineSql(), new[] { SqlEntityReportDatabase.ToRow(reportId, _update.UpdateTimeline) }, cancellationToken).ConfigureAwait(false);

            // Within each kind, deletes run first, then updates, then inserts. A missing row for
            // any update throws and stops the remaining writes.
            await DeleteAsync(_provider.DeleteFoldersSql, reportId, _update.DeleteFolderIds, cancellationToken).ConfigureAwait(false);
            await UpdateRowsAsync(_provider.FolderTable, _provider.UpdateFolderSql(), _update.UpdateFolders.Select(f => SqlEntityReportDatabase.ToRow(reportId, f)), cancellationToken).ConfigureAwait(false);
            await _transaction.InsertRowsAsync(_provider.FolderTable, _update.CreateFolders.Select(f => SqlEntityReportDatabase.ToRow(reportId, f)).ToArray(), cancellationToken).ConfigureAwait(false);

            await DeleteAsync(_provider.DeleteGroupsSql, reportId, _update.DeleteGroupIds, cancellationToken).ConfigureAwait(false);
            await UpdateRowsAsync(_provider.GroupTable, _provider.UpdateGroupSql(), _update.UpdateGroups.Select(g => SqlEntityReportDatabase.ToRow(reportId, g)), cancellationToken).ConfigureAwait(false);
            await _transaction.InsertRowsAsync(_provider.GroupTable, _update.CreateGroups.Select(g => SqlEntityReportDatabase.ToRow(reportId, g)).ToArray(), cancellationToken).ConfigureAwait(false);

            await DeleteAsync(_provider.DeleteGroupListsSql, reportId, _update.DeleteGroupListIds, cancellationToken).ConfigureAwait(false);
            await UpdateRowsAsync(_provider.GroupListTable, _provider.UpdateGroupListSql(), _update.UpdateGroupLists.Select(gl => SqlEntityReportDatabase.ToRow(reportId, gl)), cancellationToken).ConfigureAwait(false);
            await _transaction.InsertRowsAsync(_provider.GroupListTable, _update.CreateGroupLists.Select(gl => SqlEntityReportDatabase.ToRow(reportId, gl)).ToArray(), cancellationToken).ConfigureAwait(false);

            // The cache hears of the saved report only through ExecuteAfterCommit, not at this
            // point in the transaction.
            _transaction.ExecuteAfterCommit(() => _cache.OnReportSaved(saved.Report));
            return saved;
        }

        /// <summary>
        /// Runs the update statement once per row, with the row's values as parameters named by
        /// their columns.
        /// </summary>
        private async Task UpdateRowsAsync(DbTable table, string sql, IEnumerable<DbRow> rows, CancellationToken cancellationToken)
        {
            foreach (var row in rows)
            {
                // Every column, including ReportId and the id column, becomes a parameter named
                // after the column. This matches the parameter names that
                // ISqlEntityReportDatabaseProvider's update statements use, and row.Values must
                // follow table.Columns order.
                var parameters = table.Columns.Select((c, i) => new DbQueryParameter(c.Name, row.Values[i], c.Type)).ToArray();
                // A count other than 1 means the row was not found under this report and id, so
                // the update is treated as a concurrency conflict.
                if (await _transaction.ExecuteNonQueryAsync(sql, parameters, cancellationToken).ConfigureAwait(false) != 1)
                    throw new System.Data.DBConcurrencyException($"Row of table '{table.Name}' not updated.");
            }
        }

        private async Task DeleteAsync(System.Func<IEnumerable<string>, string> getSql, int reportId, int[] ids, CancellationToken cancellationToken)
        {
            foreach (var batch in ids.Batch(SqlSettings.ParameterBatchSize))
            {
                var parameters = batch.Select((id, i) => DbQueryParameter.Create("Id" + i, id)).ToArray();
                await _transaction.ExecuteNonQueryAsync(getSql(parameters.Select(p => p.Name)), parameters.Append(DbQueryParameter.Create("ReportId", reportId)).ToArray(), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
