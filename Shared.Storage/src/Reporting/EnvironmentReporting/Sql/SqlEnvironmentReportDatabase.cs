/*
 * Stores the environment report in one SQL table and leaves its stamp document to
 * SqlReportMirrorDatabase, which gets a factory for EnvironmentReportDto and a getter for its
 * stamp text. UpdateReportAsync hands the base the update's stamp and a callback. In the
 * transaction the base supplies, that callback deletes, updates and creates rows in one
 * WriteRowsAsync call. Rows are mapped by position in both directions, so the reader and ToRow
 * must follow the column order of the provider's table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Json;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;
using Shared.Storage.Reporting.Sql;

namespace Shared.Storage.Reporting.EnvironmentReporting.Sql
{
    /// <summary>
    /// The environment report: one row per environment.
    /// </summary>
    public class SqlEnvironmentReportDatabase : SqlReportMirrorDatabase<EnvironmentReportDto>, IEnvironmentReportDatabase
    {
        private readonly ISqlEnvironmentReportDatabaseProvider _provider;

        public SqlEnvironmentReportDatabase(string reportName, ISqlDatabase database, ISqlEnvironmentReportDatabaseProvider provider, SqlDocumentDatabase documentDatabase)
            : base("EnvironmentReport", reportName, database, documentDatabase, (name, timestamp) => new EnvironmentReportDto { ReportName = name, Timestamp = timestamp }, d => d.Timestamp)
        {
            _provider = provider;
        }

        public Task<RandomSequence> UpdateReportAsync(EnvironmentReportUpdate update, CancellationToken cancellationToken)
        {
            return UpdateReportAsync(update.Timestamp, t => WriteRowsAsync(t, _provider.EnvironmentTable, update.DeleteEnvironments,
                update.UpdateEnvironments.Select(ToRow).ToArray(), update.CreateEnvironments.Select(ToRow).ToArray(), cancellationToken), cancellationToken);
        }

        public Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken)
        {
            return DeleteReportAsync(timestamp, new[] { _provider.EnvironmentTable }, cancellationToken);
        }

        public Task<ReportEnvironment[]> GetEnvironmentsAsync(CancellationToken cancellationToken)
        {
            // Indexes 0 to 4 are EnvironmentId, DeviceName, UpdatedUtcTime, Timestamp and Other,
            // the order in which ToRow writes them.
            return GetRowsAsync(_provider.EnvironmentTable, r => new ReportEnvironment
            {
                EnvironmentId = r[0].AsString(),
                DeviceName = r[1].AsString(),
                UpdatedUtcTime = r[2].AsUtcDateTime(),
                Timestamp = RandomSequence.Parse(r[3].AsString()),
                Other = JsonConvert.DeserializeObject<Dictionary<string, string>>(r[4].AsString())
            }, cancellationToken);
        }

        /// <summary>
        /// The time is stored with its kind set to Unspecified and comes back as UTC. The stamp is
        /// stored as formatted text and Other as JSON, and the reader parses each of them back.
        /// </summary>
        private static DbRow ToRow(ReportEnvironment e) => DbRow.Create(e.EnvironmentId, e.DeviceName, DateTime.SpecifyKind(e.UpdatedUtcTime, DateTimeKind.Unspecified),
            e.Timestamp.Format(), JsonConvert.SerializeObject(e.Other, JsonSettings.Default));
    }
}
