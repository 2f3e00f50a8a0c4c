/*
 * Starts the built server as a separate process, with a main settings file that points to an
 * additional settings file and to a missing one. The test waits for the ready line, makes an HTTP
 * request on the configured port, stops the server with SIGTERM, and checks the exit code and the
 * database file it created.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace ManicTimeServer.Tests.Start
{
    /// <summary>
    /// The collection keeps tests that share ServerProcess's settings file in the output directory
    /// from running at the same time.
    /// </summary>
    [Collection(nameof(ServerProcess))]
    public class ServerStartTests
    {
        [Fact]
        public async Task ConsoleHostCreatesTheDatabaseServesHttpOnTheUrlOfAnAdditionalSettingsFileAndStopsOnSigterm()
        {
            var port = ServerProcess.FreePort();
            var additional = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            // A fresh data directory ensures the database file found at the end was created by
            // this run.
            var dataDir = Path.Combine(Path.GetTempPath(), "mts-" + Guid.NewGuid().ToString("N"));
            // The additional file sets the data directory and a loopback URL on the free port.
            File.WriteAllText(additional, $"{{\"dataDir\": \"{dataDir}\", \"server\": {{\"url\": \"http://127.0.0.1:{port}\"}}}}");
            var settings = $"{{\"additionalSettings\": [\"{additional}\", \"missing.json\"]}}";

            using var server = new ServerProcess(settings);
            // Start-up may be slow, so it waits up to 60 seconds, and the output serves as the
            // failure message.
            Assert.True(server.WaitForOutput("Press Ctrl+C to stop.", TimeSpan.FromSeconds(60)), server.Output);
            Assert.Contains($"Settings file '{additional}' added.", server.Output);
            Assert.Contains("missing.json' does not exist.", server.Output);

            using var client = new HttpClient();
            var response = await client.GetAsync($"http://127.0.0.1:{port}/");
            // Any status below 500 shows the server is listening and answering on the configured
            // URL.
            Assert.True((int)response.StatusCode < 500);

            // SIGTERM must end the process with exit code 0 within 30 seconds.
            Assert.Equal(0, server.Terminate(TimeSpan.FromSeconds(30)));
            Assert.Contains("Stopped.", server.Output);
            Assert.True(File.Exists(Path.Combine(dataDir, "ManicTimeCore.db")));
        }
    }
}
