using System;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    /// <summary>
    /// Plain console text. It remembers whether the cursor is at the start of a line, so text
    /// that must begin a line only breaks the line when needed.
    /// </summary>
    public class ConsoleWriterOutput : IConsoleWriterOutput
    {
        private readonly object _lock = new object();
        private bool _atLineStart = true;

        public void Write(string level, string message, ConsoleLineEnding lineEnding)
        {
            lock (_lock)
            {
                if (lineEnding != ConsoleLineEnding.None && !_atLineStart)
                {
                    Console.WriteLine();
                }
                Console.Write(message);
                _atLineStart = message.EndsWith("\n");
                if (lineEnding == ConsoleLineEnding.OneBreakLine)
                {
                    Console.WriteLine();
                    _atLineStart = true;
                }
            }
        }
    }
}
