/*
 * Routes console messages through the replaceable Output, which starts as plain console text; Info
 * continues the current line by default, while Error puts its text on a line of its own.
 */
namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public static class ConsoleWriter
    {
        public static IConsoleWriterOutput Output { get; set; } = new ConsoleWriterOutput();

        public static void Info(string message, ConsoleLineEnding lineEnding = ConsoleLineEnding.None)
        {
            Output.Write("info", message, lineEnding);
        }

        public static void Error(string message, ConsoleLineEnding lineEnding = ConsoleLineEnding.OneBreakLine)
        {
            Output.Write("error", message, lineEnding);
        }

        public static void EmptyLine()
        {
            Output.Write("info", string.Empty, ConsoleLineEnding.OneBreakLine);
        }
    }
}
