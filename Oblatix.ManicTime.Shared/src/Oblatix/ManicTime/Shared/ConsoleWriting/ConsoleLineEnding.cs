namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public enum ConsoleLineEnding
    {
        /// <summary>The text continues the current line.</summary>
        None,
        /// <summary>The text starts on a new line.</summary>
        Before,
        /// <summary>The text stands on a line of its own.</summary>
        OneBreakLine
    }
}
