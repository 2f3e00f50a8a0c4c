using System;
using System.Text.RegularExpressions;

namespace Oblatix.ManicTime.Shared.ManicTimeGrammar
{
    /// <summary>
    /// Parses queries. The one form supported is a tag condition: '#' followed by a quoted
    /// regular expression that the activity's tag combination must match, e.g.
    /// #"(?i:^Project A)".
    /// </summary>
    public class MTGrammarWrapper
    {
        /// <summary>
        /// The regular expression of the query's tag condition, or null when the query is blank
        /// and so holds no condition. Any other form throws a FormatException.
        /// </summary>
        public Regex ParseTagCondition(string query)
        {
            var text = query.Trim();
            if (text.Length == 0)
            {
                return null;
            }

            if (text.Length < 3 || !text.StartsWith("#\"", StringComparison.Ordinal) || !text.EndsWith("\"", StringComparison.Ordinal))
            {
                throw new FormatException($"Unsupported query: {query}");
            }

            return new Regex(text.Substring(2, text.Length - 3));
        }
    }
}
