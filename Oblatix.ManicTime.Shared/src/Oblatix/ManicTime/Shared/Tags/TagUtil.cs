using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.Tags.Labels;

namespace Oblatix.ManicTime.Shared.Tags
{
    public static class TagUtil
    {
        private static readonly string[] KnownLabels = { TagLabels.Billable };

        /// <summary>
        /// The single tags of a combination such as "Project A, billable" (tags joined by ", "),
        /// trimmed, without empty ones, each once in the casing it first appears in: "a, B, A"
        /// gives "a", "B".
        /// </summary>
        public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(this string tagCombination)
        {
            return tagCombination.Split(',')
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// The single tags that are labels (tags with a meaning of their own, such as
        /// TagLabels.Billable), in any case.
        /// </summary>
        public static IEnumerable<string> GetLabels(this IEnumerable<string> singleTags)
        {
            return singleTags.Where(t => KnownLabels.Contains(t, StringComparer.OrdinalIgnoreCase));
        }
    }
}
