using System;
using System.Globalization;
using System.Threading;

namespace ManicTime.Storage
{
    /// <summary>
    /// An increasing sequence number with a random part, used as change id, read position and
    /// optimistic-concurrency stamp. Two values are equal only when both parts are; order goes by
    /// the sequence number. The text form is "sequence.random".
    /// </summary>
    public sealed class RandomSequence : IEquatable<RandomSequence>
    {
        private static readonly ThreadLocal<Random> _random = new ThreadLocal<Random>(() => new Random(Guid.NewGuid().GetHashCode()));

        public RandomSequence(int sequence, int randomValue)
        {
            Sequence = sequence;
            RandomValue = randomValue;
        }

        public int Sequence { get; }

        public int RandomValue { get; }

        /// <summary>
        /// The first value of a new sequence.
        /// </summary>
        public static RandomSequence First()
        {
            return new RandomSequence(1, NewRandomValue());
        }

        public RandomSequence Next()
        {
            return new RandomSequence(Sequence + 1, NewRandomValue());
        }

        public string Format()
        {
            return Sequence.ToString(CultureInfo.InvariantCulture) + "." + RandomValue.ToString(CultureInfo.InvariantCulture);
        }

        public static RandomSequence Parse(string text)
        {
            var parts = text.Split('.');
            if (parts.Length != 2)
                throw new FormatException($"Invalid random sequence '{text}'.");
            return new RandomSequence(int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture));
        }

        public bool Equals(RandomSequence other)
        {
            return other != null && Sequence == other.Sequence && RandomValue == other.RandomValue;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as RandomSequence);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Sequence, RandomValue);
        }

        public override string ToString()
        {
            return Format();
        }

        private static int NewRandomValue()
        {
            return _random.Value.Next(1, int.MaxValue);
        }
    }
}
