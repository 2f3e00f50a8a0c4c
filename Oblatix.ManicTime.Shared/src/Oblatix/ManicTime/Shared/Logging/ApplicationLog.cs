using System;

namespace Oblatix.ManicTime.Shared.Logging
{
    /// <summary>
    /// The application's log: timestamped lines on standard error, apart from the console output.
    /// </summary>
    public static class ApplicationLog
    {
        public static void WriteInfo(string message)
        {
            Write("INFO", message);
        }

        public static void WriteInfo(string format, params object[] args)
        {
            Write("INFO", string.Format(format, args));
        }

        public static void WriteError(Exception exception)
        {
            Write("ERROR", exception.ToString());
        }

        private static void Write(string level, string message)
        {
            Console.Error.WriteLine($"{DateTimeOffset.Now:O} {level} {message}");
        }
    }
}
