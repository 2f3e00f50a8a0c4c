/*
 * Reads and writes the Report table, which holds one row per report name and timeline publish key.
 * A row's id comes from the "Report/Id" sequence, and its subscription position is split into a
 * sequence column and a random-value column. Saves are optimistic. A new row gets
 * RandomSequence.First() as its stamp. An update only matches the row still holding the caller's
 * stamp, and moves that stamp to Next(). Deletion takes two steps: MarkReportForDeletionAsync sets
 * IsDeleted, and DeleteReportAsync later removes only marked rows. Active reads filter IsDeleted =
 * 0.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Databases;
using Shared.Storage.Sequences;

namespace Shared.Storage.Reporting.Sql
{
    /// <summary>
    /// The Report table: one row per report of a generator and timeline, with the id the report's
    /// rows are stored under. A deleted report stays, marked, until garbage collection removes
    /// its rows; a new report of the same timeline can exist beside it.
    /// </summary>
    public class SqlReportingDatabase
    {
        /// <summary>
        /// The order of these columns is the order Query reads by index, r[0] through r[7]; change
        /// both together.
        /// </summary>
        private const string Columns = "ReportId, ReportName, TimelinePublishKey, TimelineKey, SubscriptionKey, SubscriptionSequence, SubscriptionRandomValue, Timestamp";

        private readonly ISqlSequence _sequence;

        public SqlReportingDatabase(ISqlSequence sequence)
        {
            _sequence = sequence;
        }

        /// <summary>
        /// This runs synchronously and wraps the result. SingleOrDefault returns null when there is
        /// no active row and throws when more than one active row matches.
        /// </summary>
        public Task<SqlReport> GetReportAsync(IDatabaseQueryable queryable, string reportName, string timelinePublishKey, CancellationToken cancellationToken)
        {
            return Task.FromResult(Query(queryable, "TimelinePublishKey = @TimelinePublishKey and IsDeleted = 0", reportName, DbQueryParameter.Create("TimelinePublishKey", timelinePublishKey)).SingleOrDefault());
        }

        public Task<SqlReport[]> GetReportsAsync(IDatabaseQueryable queryable, string reportName, CancellationToken cancellationToken)
        {
            return Task.FromResult(Query(queryable, "IsDeleted = 0", reportName));
        }

        public Task<SqlReport[]> GetReportsMarkedForDeletionAsync(IDatabaseQueryable queryable, string reportName, CancellationToken cancellationToken)
        {
            return Task.FromResult(Query(queryable, "IsDeleted = 1", reportName));
        }

        /// <summary>
        /// The publish keys of the reports, by report id: of the given publish keys, or of the
        /// given report ids when those are given instead.
        /// </summary>
        public Task<Dictionary<int, string>> GetTimelinePublishKeysByReportIdsAsync(IDatabaseQueryable queryable, string reportName, string[] timelinePublishKeys, int[] reportIds, CancellationToken cancellationToken)
        {
            // reportIds takes priority when it is not null. In that case all active reports of the
            // name are read and filtered in memory. Otherwise the publish keys are queried in
            // batches with parameters @Key0, @Key1 and so on. Deleted reports are left out either
            // way.
            var reports = reportIds != null
                ? GetReportsAsync(queryable, reportName, cancellationToken).Result.Where(r => reportIds.Contains(r.ReportId))
                : timelinePublishKeys.Batch(SqlSettings.ParameterBatchSize).SelectMany(batch => Query(queryable,
                    $"IsDeleted = 0 and TimelinePublishKey in ({string.Join(", ", batch.Select((k, i) => "@Key" + i))})", reportName,
                    batch.Select((k, i) => DbQueryParameter.Create("Key" + i, k)).ToArray()));
            return Task.FromResult(reports.ToDictionary(r => r.ReportId, r => r.Report.TimelinePublishKey));
        }

        /// <summary>
        /// Creates the report row when the report has no stamp yet, otherwise moves the row whose
        /// stamp is still the report's; the position stays when newPosition is null.
        /// </summary>
        public async Task<SqlReport> SaveReportAsync(IDatabaseTransaction transaction, string reportName, Report report, RandomSequence newPosition, CancellationToken cancellationToken)
        {
            // A null newPosition keeps the position the report already carries.
            var position = newPosition ?? report.SubscriptionPosition;
            int reportId;
            if (report.Timestamp == null)
            {
                // A new report takes the next id from the sequence and starts at stamp First().
                // The null Timestamp parameter is bound but not used by the insert.
                reportId = await _sequence.GetNextValueAsync(transaction, "Report/Id", 1, true, cancellationToken).ConfigureAwait(false);
                await transaction.ExecuteNonQueryAsync(
                    $"insert into Report({Columns}, IsDeleted) values(@ReportId, @ReportName, @TimelinePublishKey, @TimelineKey, @SubscriptionKey, @SubscriptionSequence, @SubscriptionRandomValue, @NewTimestamp, 0)",
                    Parameters(reportId, reportName, report, position, null, RandomSequence.First()), cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // The id is looked up by publish key and falls back to 0 when no active row
                // exists. The guarded update below then has to pass the same row-count check.
                reportId = (await GetReportAsync(transaction, reportName, report.TimelinePublishKey, cancellationToken).ConfigureAwait(false))?.ReportId ?? 0;
                // This compares the stamp and moves it in one statement. With stored stamp s, the
                // first saver writes s.Next(), and a second saver still holding s matches 0 rows
                // and throws.
                var updated = await transaction.ExecuteNonQueryAsync(
                    "update Report set SubscriptionSequence = @SubscriptionSequence, SubscriptionRandomValue = @SubscriptionRandomValue, Timestamp = @NewTimestamp " +
                    "where ReportId = @ReportId and Timestamp = @Timestamp and IsDeleted = 0",
                    Parameters(reportId, reportName, report, position, report.Timestamp, report.Timestamp.Next()), cancellationToken).ConfigureAwait(false);
                if (updated != 1)
                    throw new DBConcurrencyException($"Report '{reportName}' of timeline '{report.TimelinePublishKey}' has changed.");
            }
            // The row is re-read in the same transaction, so the caller gets the stored id and the
            // new stamp.
            return (await GetReportAsync(transaction, reportName, report.TimelinePublishKey, cancellationToken).ConfigureAwait(false));
        }

        public async Task MarkReportForDeletionAsync(IDatabaseQueryable queryable, string reportName, string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            // Only an active row still holding the given stamp is marked; any other count throws
            // DBConcurrencyException.
            if (await queryable.ExecuteNonQueryAsync(
                    "update Report set IsDeleted = 1 where ReportName = @ReportName and TimelinePublishKey = @TimelinePublishKey and Timestamp = @Timestamp and IsDeleted = 0",
                    new[] { DbQueryParameter.Create("ReportName", reportName), DbQueryParameter.Create("TimelinePublishKey", timelinePublishKey), DbQueryParameter.Create("Timestamp", timestamp?.Format()) },
                    cancellationToken).ConfigureAwait(false) != 1)
                throw new DBConcurrencyException($"Report '{reportName}' of timeline '{timelinePublishKey}' not deleted.");
        }

        /// <summary>
        /// Removes the row of a report marked for deletion.
        /// </summary>
        public async Task DeleteReportAsync(IDatabaseTransaction transaction, string reportName, string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            // Only rows already marked for deletion are removed. The number of affected rows is
            // not checked, so the call does not throw when no row matches.
            await transaction.ExecuteNonQueryAsync(
                "delete from Report where ReportName = @ReportName and TimelinePublishKey = @TimelinePublishKey and Timestamp = @Timestamp and IsDeleted = 1",
                new[] { DbQueryParameter.Create("ReportName", reportName), DbQueryParameter.Create("TimelinePublishKey", timelinePublishKey), DbQueryParameter.Create("Timestamp", timestamp.Format()) },
                cancellationToken).ConfigureAwait(false);
        }

        private static SqlReport[] Query(IDatabaseQueryable queryable, string condition, string reportName, params DbQueryParameter[] parameters)
        {
            // ReportName is always appended as a parameter, because every condition is combined
            // with "ReportName = @ReportName".
            return queryable.EnumerateValues($"select {Columns} from Report where ReportName = @ReportName and {condition}",
                    parameters.Append(DbQueryParameter.Create("ReportName", reportName)).ToArray())
                .Select(r => new SqlReport(r[0].AsInt32(), new Report
                {
                    ReportId = r[0].AsInt32(),
                    ReportName = r[1].AsString(),
                    TimelinePublishKey = r[2].AsString(),
                    TimelineKey = r[3].AsString(),
                    SubscriptionKey = r[4].AsString(),
                    SubscriptionPosition = r[5].IsNull() ? null : new RandomSequence(r[5].AsInt32(), r[6].AsInt32()),
                    Timestamp = RandomSequence.Parse(r[7].AsString())
                }))
                .ToArray();
        }

        /// <summary>
        /// timestamp is the stamp the where clause expects and newTimestamp is the one written. A
        /// null position binds null to both subscription columns.
        /// </summary>
        private static DbQueryParameter[] Parameters(int reportId, string reportName, Report report, RandomSequence position, RandomSequence timestamp, RandomSequence newTimestamp)
        {
            return new[]
            {
                DbQueryParameter.Create("ReportId", reportId),
                DbQueryParameter.Create("ReportName", reportName),
                DbQueryParameter.Create("TimelinePublishKey", report.TimelinePublishKey),
                DbQueryParameter.Create("TimelineKey", report.TimelineKey),
                DbQueryParameter.Create("SubscriptionKey", report.SubscriptionKey),
                DbQueryParameter.Create("SubscriptionSequence", position?.Sequence),
                DbQueryParameter.Create("SubscriptionRandomValue", position?.RandomValue),
                DbQueryParameter.Create("Timestamp", timestamp?.Format()),
                DbQueryParameter.Create("NewTimestamp", newTimestamp.Format())
            };
        }
    }
}
