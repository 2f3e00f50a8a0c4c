namespace ManicTime.Storage
{
    /// <summary>
    /// The changes from From to To, both included.
    /// </summary>
    public class RandomSequenceRange
    {
        public RandomSequenceRange(RandomSequence from, RandomSequence to)
        {
            From = from;
            To = to;
        }

        public RandomSequence From { get; }

        public RandomSequence To { get; }
    }
}
