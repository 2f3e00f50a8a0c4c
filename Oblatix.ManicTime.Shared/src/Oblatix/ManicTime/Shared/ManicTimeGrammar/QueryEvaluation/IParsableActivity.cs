namespace Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation
{
    /// <summary>
    /// An activity a query can be evaluated against.
    /// </summary>
    public interface IParsableActivity
    {
        /// <summary>
        /// The activity's tags joined by ", ", e.g. "Project A, billable".
        /// </summary>
        string TagCombination { get; }
    }
}
