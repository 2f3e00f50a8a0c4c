/*
 * Takes one console message with its level name, text and line ending.
 */
namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    public interface IConsoleWriterOutput
    {
        void Write(string level, string message, ConsoleLineEnding lineEnding);
    }
}
