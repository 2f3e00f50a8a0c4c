using System;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
    /// <summary>
    /// Writes every message as one JSON object per line, for a program that reads the output.
    /// </summary>
    public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
    {
        private readonly object _lock = new object();

        public void Write(string level, string message, ConsoleLineEnding lineEnding)
        {
            var line = JsonConvert.SerializeObject(new { level, message, time = DateTimeOffset.Now });
            lock (_lock)
            {
                Console.WriteLine(line);
            }
        }
    }
}
