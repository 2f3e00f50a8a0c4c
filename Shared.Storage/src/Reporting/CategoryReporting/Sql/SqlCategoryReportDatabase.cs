/*
 * Stores the category report in two SQL tables and leaves the report's stamp document to
 * SqlReportMirrorDatabase. That base receives a factory that builds a CategoryReportDto from a
 * name and a stamp, and a getter that reads the stamp back. Updates and deletions pass the
 * caller's stamp to the base, together with the tables or a write callback, and the base supplies
 * the transaction the callback writes in. Rows are converted by position in both directions: ToRow
 * writes the values in a fixed order and the readers take them back by index.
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

namespace Shared.Storage.Reporting.CategoryReporting.Sql
{
    /// <summary>
    /// The category report: categories and the groups placed in them.
    /// </summary>
    public class SqlCategoryReportDatabase : SqlReportMirrorDatabase<CategoryReportDto>, ICategoryReportDatabase
    {
        private readonly ISqlCategoryReportDatabaseProvider _provider;

        public SqlCategoryReportDatabase(string reportName, ISqlDatabase database, ISqlCategoryReportDatabaseProvider provider, SqlDocumentDatabase documentDatabase)
            : base("CategoryReport", reportName, database, documentDatabase, (name, timestamp) => new CategoryReportDto { ReportName = name, Timestamp = timestamp }, d => d.Timestamp)
        {
            _provider = provider;
        }

        /// <summary>
        /// Category groups are written before categories in the same transaction. Each
        /// WriteRowsAsync call takes the ids to delete, then the rows to update, then the rows to
        /// create.
        /// </summary>
        public Task<RandomSequence> UpdateReportAsync(CategoryReportUpdate update, CancellationToken cancellationToken)
        {
            return UpdateReportAsync(update.Timestamp, async transaction =>
            {
                await WriteRowsAsync(transaction, _provider.CategoryGroupTable, update.DeleteCategoryGroups,
                    update.UpdateCategoryGroups.Select(ToRow).ToArray(), update.CreateCategoryGroups.Select(ToRow).ToArray(), cancellationToken).ConfigureAwait(false);
                await WriteRowsAsync(transaction, _provider.CategoryTable, update.DeleteCategories,
                    update.UpdateCategories.Select(ToRow).ToArray(), update.CreateCategories.Select(ToRow).ToArray(), cancellationToken).ConfigureAwait(false);
            }, cancellationToken);
        }

        public Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken)
        {
            // The tables are passed in the same order the update writes them, groups and then
            // categories.
            return DeleteReportAsync(timestamp, new[] { _provider.CategoryGroupTable, _provider.CategoryTable }, cancellationToken);
        }

        public Task<ReportCategory[]> GetCategoriesAsync(CancellationToken cancellationToken)
        {
            // Indexes 0 to 4 are CategoryId, Name, UpdatedUtcTime, Timestamp and Other, matching
            // what ToRow writes for a category.
            return GetRowsAsync(_provider.CategoryTable, r => new ReportCategory
            {
                CategoryId = r[0].AsInt32(),
                Name = r[1].AsString(),
                UpdatedUtcTime = r[2].AsUtcDateTime(),
                Timestamp = RandomSequence.Parse(r[3].AsString()),
                Other = JsonConvert.DeserializeObject<Dictionary<string, string>>(r[4].AsString())
            }, cancellationToken);
        }

        public Task<ReportCategoryGroup[]> GetCategoryGroupsAsync(CancellationToken cancellationToken)
        {
            // Indexes 0 to 8 follow the order ToRow writes for a category group, with the stamp at
            // 7 and the Other JSON at 8.
            return GetRowsAsync(_provider.CategoryGroupTable, r => new ReportCategoryGroup
            {
                CategoryGroupId = r[0].AsString(),
                ReportGroupType = r[1].AsByte(),
                KeyHash = r[2].AsString(),
                SchemaName = r[3].AsString(),
                Key = r[4].AsString(),
                CategoryId = r[5].AsInt32(),
                UpdatedUtcTime = r[6].AsUtcDateTime(),
                Timestamp = RandomSequence.Parse(r[7].AsString()),
                Other = JsonConvert.DeserializeObject<Dictionary<string, string>>(r[8].AsString())
            }, cancellationToken);
        }

        /// <summary>
        /// The time is stored with its kind set to Unspecified and read back through AsUtcDateTime.
        /// The stamp is stored as its formatted text and parsed again with RandomSequence.Parse,
        /// and Other is stored as JSON.
        /// </summary>
        private static DbRow ToRow(ReportCategory c) => DbRow.Create(c.CategoryId, c.Name, DateTime.SpecifyKind(c.UpdatedUtcTime, DateTimeKind.Unspecified),
            c.Timestamp.Format(), JsonConvert.SerializeObject(c.Other, JsonSettings.Default));

        private static DbRow ToRow(ReportCategoryGroup g) => DbRow.Create(g.CategoryGroupId, g.ReportGroupType, g.KeyHash, g.SchemaName, g.Key, g.CategoryId,
            DateTime.SpecifyKind(g.UpdatedUtcTime, DateTimeKind.Unspecified), g.Timestamp.Format(), JsonConvert.SerializeObject(g.Other, JsonSettings.Default));
    }
}
