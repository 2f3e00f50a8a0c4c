/*
 * Report row for one category; the updater compares its Timestamp to detect changes, and Other
 * starts empty.
 */
using System;
using System.Collections.Generic;
using ManicTime.Storage;

namespace Shared.Storage.Reporting.CategoryReporting
{
    public class ReportCategory
    {
        public int CategoryId { get; set; }
        public string Name { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public RandomSequence Timestamp { get; set; }
        public Dictionary<string, string> Other { get; set; }
    }
}
