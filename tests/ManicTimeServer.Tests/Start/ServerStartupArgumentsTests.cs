/*
 * Checks how ServerStartupArguments reads command-line switches: with no service switch the
 * process is a console host that keeps -Wait and the -consoleOutputFormat value, while -install
 * turns console hosting off and leaves the output format null.
 */
using Oblatix.ManicTime.Server;
using Xunit;

namespace ManicTimeServer.Tests.Start
{
    public class ServerStartupArgumentsTests
    {
        [Fact]
        public void WithoutServiceSwitchTheServerRunsAsConsoleHost()
        {
            var arguments = new ServerStartupArguments(new[] { "-Wait", "-consoleOutputFormat", "json" });

            Assert.True(arguments.ConsoleHost);
            Assert.True(arguments.Wait);
            Assert.Equal("json", arguments.ConsoleOutputFormat);
        }

        [Fact]
        public void AServiceSwitchTurnsTheConsoleHostOff()
        {
            var arguments = new ServerStartupArguments(new[] { "-install" });

            Assert.True(arguments.Install);
            Assert.False(arguments.ConsoleHost);
            Assert.Null(arguments.ConsoleOutputFormat);
        }
    }
}
