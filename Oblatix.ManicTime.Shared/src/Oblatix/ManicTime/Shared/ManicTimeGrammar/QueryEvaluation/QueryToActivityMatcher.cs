using System.Text.RegularExpressions;

namespace Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation
{
    /// <summary>
    /// Tells whether activities satisfy a query, parsed once when the matcher is made.
    /// </summary>
    public class QueryToActivityMatcher
    {
        private readonly Regex _tagCondition;

        public QueryToActivityMatcher(MTGrammarWrapper parser, string query)
        {
            _tagCondition = parser.ParseTagCondition(query);
        }

        /// <summary>
        /// True when the activity's tag combination matches the query's condition; a blank
        /// query gives resultWhenEmpty.
        /// </summary>
        public bool IsSatisfiedBy(IParsableActivity activity, bool resultWhenEmpty)
        {
            return _tagCondition == null ? resultWhenEmpty : _tagCondition.IsMatch(activity.TagCombination);
        }
    }
}
