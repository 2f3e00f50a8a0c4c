using System;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Tags.Labels
{
    /// <summary>
    /// Labels are tags with a meaning of their own. An activity is billable when one of its tags
    /// is the billable label.
    /// </summary>
    public static class TagLabels
    {
        public const string Billable = "billable";

        /// <summary>
        /// True when the tag combination holds the billable tag, in any case.
        /// </summary>
        public static bool IsBillable(string tagCombination)
        {
            return tagCombination != null && tagCombination.Split(',').Any(t => t.Trim().Equals(Billable, StringComparison.OrdinalIgnoreCase));
        }
    }
}
