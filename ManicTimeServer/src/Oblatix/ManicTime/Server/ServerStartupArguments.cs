/*
 * Reads switches from the command-line arguments. A switch may start with "-" or "/" and its name
 * ignores case. Each flag is true when its switch appears anywhere in the arguments.
 */
using System;
using System.Linq;

namespace Oblatix.ManicTime.Server
{
    /// <summary>
    /// Command line switches: -wait, -install, -uninstall, -start, -stop, -console and
    /// -consoleOutputFormat &lt;format&gt;. Without a service switch the server runs as a console host.
    /// </summary>
    public class ServerStartupArguments
    {
        public ServerStartupArguments(string[] args)
        {
            // Arguments containing a space are quoted, so the joined line can be logged as typed:
            // ["-a", "b c"] gives -a "b c".
            Arguments = string.Join(" ", args.Select(a => a.Contains(' ') ? $"\"{a}\"" : a));
            Wait = Has(args, "wait");
            Install = Has(args, "install");
            Uninstall = Has(args, "uninstall");
            Start = Has(args, "start");
            Stop = Has(args, "stop");
            // Console hosting is the default whenever none of install, uninstall, start or stop is
            // given.
            ConsoleHost = Has(args, "console") || !(Install || Uninstall || Start || Stop);
            var formatIndex = Array.FindIndex(args, a => IsSwitch(a, "consoleOutputFormat"));
            // The format is the argument right after the switch. If the switch is last, the format
            // is null.
            ConsoleOutputFormat = formatIndex >= 0 && formatIndex + 1 < args.Length ? args[formatIndex + 1] : null;
        }

        public string Arguments { get; }
        public bool Wait { get; }
        public bool Install { get; }
        public bool Uninstall { get; }
        public bool Start { get; }
        public bool Stop { get; }
        public bool ConsoleHost { get; }
        public string ConsoleOutputFormat { get; }

        private static bool Has(string[] args, string name)
        {
            return args.Any(a => IsSwitch(a, name));
        }

        private static bool IsSwitch(string arg, string name)
        {
            // TrimStart removes every leading dash and slash, so "--wait", "/wait" and "-WAIT" all
            // match "wait".
            return (arg.StartsWith("-") || arg.StartsWith("/")) && string.Equals(arg.TrimStart('-', '/'), name, StringComparison.OrdinalIgnoreCase);
        }
    }
}
