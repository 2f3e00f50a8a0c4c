/*
 * Keeps a report copy of categories and category groups in step with the in-memory caches by
 * diffing them against a local mirror of what the report store holds. UpdateAsync first makes sure
 * the mirror matches the stored report timestamp and returns early when nothing differs. Otherwise
 * it builds a CategoryReportUpdate of creates, updates and deletes and sends it to the store. On
 * success the mirror is rebuilt from the same snapshot; on failure all mirror state is cleared, so
 * the next call reloads from the store. DeleteAsync removes the stored report, and ClearCache only
 * forgets the timestamp.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Categories;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.Profiling;
using System.Diagnostics;
using System.Collections.Generic;

namespace Shared.Storage.Reporting.CategoryReporting
{
    public class CategoryReportUpdater
    {
        private readonly ICategoryReportDatabase _categoryReportDatabase;
        private readonly CategoryCache _categoryCache;
        private readonly CategoryGroupCache _categoryGroupCache;

        /// <summary>
        /// Null means no report is known or state was invalidated; otherwise it is the value
        /// returned by the last database read or update.
        /// </summary>
        private RandomSequence _reportTimestamp;
        /// <summary>
        /// Mirror of the report's categories keyed by CategoryId, used as the baseline for diffs.
        /// </summary>
        private Dictionary<int, ReportCategory> _reportCategoryCache;
        /// <summary>
        /// Mirror of the report's groups keyed by CategoryGroupId, which is the formatted group
        /// key.
        /// </summary>
        private Dictionary<string, ReportCategoryGroup> _reportCategoryGroupCache;
        /// <summary>
        /// Started in the constructor and restarted on each refresh, so the stored timestamp is
        /// re-read at most about once a minute.
        /// </summary>
        private readonly Stopwatch _reportRefreshStopwatch;

        public CategoryReportUpdater(
            ICategoryReportDatabase categoryReportDatabase, 
            CategoryCache categoryCache,
            CategoryGroupCache categoryGroupCache)
        {
            _categoryReportDatabase = categoryReportDatabase;
            _categoryCache = categoryCache;
            _reportCategoryCache = new Dictionary<int, ReportCategory>();
            _categoryGroupCache = categoryGroupCache;
            _reportCategoryGroupCache = new Dictionary<string, ReportCategoryGroup>();
            _reportRefreshStopwatch = System.Diagnostics.Stopwatch.StartNew();
        }

        public async Task UpdateAsync(CancellationToken cancellationToken)
        {

            using (Profiler.Task(nameof(CategoryReportUpdater) + ".Update"))
            {
                // Taken once so that the diff, the early exit and the rebuilt mirror all use the
                // same arrays.
                var categories = _categoryCache.Categories;
                var categoryGroups = _categoryGroupCache.CategoryGroups;
                // Re-reading when unset or older than a minute lets a report changed or deleted
                // elsewhere reload the mirror before diffing.
                if (_reportTimestamp == null || _reportRefreshStopwatch.Elapsed > TimeSpan.FromMinutes(1))
                    await RefreshReportTimestampFromDbAsync(cancellationToken).ConfigureAwait(false);

                // Early exit when counts match and every cached item's Timestamp equals its mirror
                // entry; a missing entry yields null and fails the check. With no stored report
                // the timestamp stays null, so a full set of creates is sent.
                if (_reportTimestamp != null
                    && categories.Length == _reportCategoryCache.Count
                    && categories.All(c => Equals(c.Timestamp, _reportCategoryCache.GetValueOrDefault(c.CategoryId)?.Timestamp))
                    && categoryGroups.Length == _reportCategoryGroupCache.Count
                    && categoryGroups.All(cg => Equals(cg.Timestamp, _reportCategoryGroupCache.GetValueOrDefault(cg.CategoryGroupKey.Format())?.Timestamp)))
                {
                    return;
                }

                // Creates are items in the cache whose id is absent from the mirror.
                var createCategories = categories
                    .Where(c => !_reportCategoryCache.ContainsKey(c.CategoryId))
                    .Select(CreateReportCategory)
                    .ToArray();

                // Updates are items present in both whose Timestamp differs; the whole report row
                // is rebuilt from the source item.
                var updateCategories = categories
                    .Select(c => new { Category = c, ReportCategory = _reportCategoryCache.GetValueOrDefault(c.CategoryId) })
                    .Where(x => x.ReportCategory != null && !Equals(x.ReportCategory.Timestamp, x.Category.Timestamp))
                    .Select(x => CreateReportCategory(x.Category))
                    .ToArray();

                // Deletes are taken from the same snapshot as the creates and updates, which the
                // mirror is rebuilt from.
                var deleteCategories = _reportCategoryCache.Values
                    .Where(c1 => categories.All(c2 => c2.CategoryId != c1.CategoryId))
                    .Select(u => u.CategoryId)
                    .ToArray();

                var createCategoryGroups = categoryGroups
                    .Where(c => !_reportCategoryGroupCache.ContainsKey(c.CategoryGroupKey.Format()))
                    .Select(CreateReportCategoryGroup)
                    .ToArray();

                var updateCategoryGroups = categoryGroups
                    .Select(cg => new { CategoryGroup = cg, ReportCategoryGroup = _reportCategoryGroupCache.GetValueOrDefault(cg.CategoryGroupKey.Format()) })
                    .Where(x => x.ReportCategoryGroup != null && !Equals(x.ReportCategoryGroup.Timestamp, x.CategoryGroup.Timestamp))
                    .Select(x => CreateReportCategoryGroup(x.CategoryGroup))
                    .ToArray();

                // Group deletes are mirror entries whose CategoryGroupId matches no formatted key
                // in the snapshot.
                var deleteCategoryGroups = _reportCategoryGroupCache.Values
                    .Where(rcg => categoryGroups
                        .All(cg => cg.CategoryGroupKey.Format() != rcg.CategoryGroupId))
                    .Select(rcg => rcg.CategoryGroupId)
                    .ToArray();

                // The timestamp sent is the one the diff was based on and may be null when no
                // report exists yet.
                var update = new CategoryReportUpdate(
                    _reportTimestamp,
                    createCategories,
                    updateCategories,
                    deleteCategories,
                    createCategoryGroups,
                    updateCategoryGroups,
                    deleteCategoryGroups);

                try
                {
                    // The store returns the new report timestamp, which the next call compares
                    // against.
                    _reportTimestamp = await _categoryReportDatabase.UpdateReportAsync(update, cancellationToken).ConfigureAwait(false);
                    // The mirror is rebuilt from the snapshot instead of applying the diff. A
                    // duplicate id in the snapshot makes ToDictionary throw, and that reaches the
                    // catch below.
                    _reportCategoryCache = categories
                        .Select(CreateReportCategory)
                        .ToDictionary(c => c.CategoryId);
                    _reportCategoryGroupCache = categoryGroups
                        .Select(CreateReportCategoryGroup)
                        .ToDictionary(c => c.CategoryGroupId);
                }
                catch (Exception)
                {
                    // All state is dropped before rethrowing, so the next call re-reads the store
                    // instead of diffing against a mirror that may not match it.
                    _reportTimestamp = null;
                    _reportCategoryCache = new Dictionary<int, ReportCategory>();
                    _reportCategoryGroupCache = new Dictionary<string, ReportCategoryGroup>();
                    throw;
                }
            }
        }

        /// <summary>
        /// Reads the stored timestamp rather than the cached one and does nothing when no report
        /// exists; the mirror is cleared only after the delete succeeds.
        /// </summary>
        public async Task DeleteAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(CategoryReportUpdater) + ".Delete"))
            {
                var reportTimestamp = await _categoryReportDatabase.GetReportTimestampAsync(cancellationToken).ConfigureAwait(false);
                if (reportTimestamp == null)
                    return;
                await _categoryReportDatabase.DeleteReportAsync(reportTimestamp, cancellationToken).ConfigureAwait(false);
                _reportTimestamp = null;
                _reportCategoryCache = new Dictionary<int, ReportCategory>();
                _reportCategoryGroupCache = new Dictionary<string, ReportCategoryGroup>();
            }
        }

        public void ClearCache()
        {
            // Only the timestamp is cleared. The next UpdateAsync re-reads it and reloads the
            // mirrors if a stored report exists; otherwise the old mirrors stay.
            _reportTimestamp = null;
        }

        /// <summary>
        /// Mirrors are reloaded only when the stored timestamp differs from the cached one, and a
        /// null stored timestamp empties them. The stopwatch restarts either way.
        /// </summary>
        private async Task RefreshReportTimestampFromDbAsync(CancellationToken cancellationToken)
        {
            var timestamp = await _categoryReportDatabase.GetReportTimestampAsync(cancellationToken).ConfigureAwait(false);
            if (!Equals(timestamp, _reportTimestamp))
            {
                _reportTimestamp = timestamp;
                _reportCategoryCache = _reportTimestamp != null
                    ? (await _categoryReportDatabase.GetCategoriesAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(c => c.CategoryId)
                    : new Dictionary<int, ReportCategory>();
                _reportCategoryGroupCache = _reportTimestamp != null
                    ? (await _categoryReportDatabase.GetCategoryGroupsAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(cg => cg.CategoryGroupId)
                    : new Dictionary<string, ReportCategoryGroup>();
            }
            _reportRefreshStopwatch.Restart();
        }

        private ReportCategory CreateReportCategory(Category category)
        {
            // Other always starts empty; Timestamp is copied so later diffs can detect changes.
            return new ReportCategory()
            {
                CategoryId = category.CategoryId,
                Name = category.Name,
                UpdatedUtcTime = category.UpdatedUtcTime,
                Timestamp = category.Timestamp,
                Other = new Dictionary<string, string>()
            };
        }

        private ReportCategoryGroup CreateReportCategoryGroup(CategoryGroup categoryGroup)
        {
            // CategoryGroupId uses the same formatted key the updater looks up in the mirror, and
            // GroupType is narrowed to a byte.
            return new ReportCategoryGroup()
            {
                CategoryGroupId = categoryGroup.CategoryGroupKey.Format(),
                ReportGroupType = (byte)categoryGroup.GroupType,
                KeyHash = categoryGroup.CategoryGroupKey.GroupKeyHash,
                SchemaName = categoryGroup.CategoryGroupKey.TimelineType,
                Key = categoryGroup.Key,
                CategoryId = categoryGroup.CategoryId,
                UpdatedUtcTime = categoryGroup.UpdatedUtcTime,
                Timestamp = categoryGroup.Timestamp,
                Other = new Dictionary<string, string>()
            };
        }
    }
}
