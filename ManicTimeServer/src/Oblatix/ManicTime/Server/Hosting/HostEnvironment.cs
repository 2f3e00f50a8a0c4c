/*
 * Records, as one process-wide settable value, which kind of host runs the server.
 */
namespace Oblatix.ManicTime.Server.Hosting
{
    public enum HostEnvironmentType
    {
        Web,
        ConsoleApplication,
        WindowsService
    }

    public static class HostEnvironment
    {
        public static HostEnvironmentType Type { get; set; }
    }
}
