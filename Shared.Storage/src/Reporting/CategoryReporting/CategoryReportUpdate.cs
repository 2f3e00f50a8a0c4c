/*
 * Batch of changes sent to the category report store in a single call. It carries the report
 * timestamp the changes were computed against, plus create, update and delete lists for categories
 * and for category groups. Categories are deleted by integer id and groups by their formatted key
 * string. Every property is get-only and set once in the constructor.
 */
using ManicTime.Storage;

namespace Shared.Storage.Reporting.CategoryReporting
{
    public class CategoryReportUpdate
    {
        public RandomSequence Timestamp { get; }
        public ReportCategory[] CreateCategories { get; }
        public ReportCategory[] UpdateCategories { get; }
        public int[] DeleteCategories { get; }
        public ReportCategoryGroup[] CreateCategoryGroups { get; }
        public ReportCategoryGroup[] UpdateCategoryGroups { get; }
        public string[] DeleteCategoryGroups { get; }

        public CategoryReportUpdate(
            RandomSequence timestamp,
            ReportCategory[] createCategories,
            ReportCategory[] updateCategories,
            int[] deleteCategories,
            ReportCategoryGroup[] createCategoryGroups,
            ReportCategoryGroup[] updateCategoryGroups,
            string[] deleteCategoryGroups)
        {
            Timestamp = timestamp;
            CreateCategories = createCategories;
            UpdateCategories = updateCategories;
            DeleteCategories = deleteCategories;
            CreateCategoryGroups = createCategoryGroups;
            UpdateCategoryGroups = updateCategoryGroups;
            DeleteCategoryGroups = deleteCategoryGroups;
        }
    }
}
