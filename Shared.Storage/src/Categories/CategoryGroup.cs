/*
 * A group placed in a category, stored as a document whose id is CategoryGroupKey.Format();
 * Timestamp comes from the metadata and is not serialized.
 */
using System;
using ManicTime.Storage;
using Shared.Storage.Reporting;

namespace Shared.Storage.Categories
{
    /// <summary>
    /// A group placed in a category.
    /// </summary>
    public class CategoryGroup
    {
        public CategoryGroupKey CategoryGroupKey { get; set; }
        public ReportGroupType GroupType { get; set; }
        public string Key { get; set; }
        public int CategoryId { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public RandomSequence Timestamp { get; set; }
    }
}
