/*
 * A category as stored; Timestamp comes from the document metadata and is not serialized.
 */
using System;
using ManicTime.Storage;

namespace Shared.Storage.Categories
{
    public class Category
    {
        public int CategoryId { get; set; }
        public string Name { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public RandomSequence Timestamp { get; set; }
    }
}
