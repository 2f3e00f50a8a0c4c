using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared;
using Server.Shell;
using Shared.Storage.Users;

namespace ManicTimeServer.Tests.Web
{
    /// <summary>
    /// The program's web host started in this process, as Program starts it, on a free loopback
    /// port over a data folder of its own.
    /// </summary>
    public sealed class RunningServer : IDisposable
    {
        private readonly WebHostController _host;
        private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "mts-" + Guid.NewGuid().ToString("N"));
        private readonly string _postgreSqlDatabase;

        public RunningServer(Action<DynamicSettings> configure = null, string databaseType = "SQLite")
        {
            var settings = new DynamicSettings().Update("dataDir", _dataDir).Update("server.url", $"http://127.0.0.1:{ServerProcess.FreePort()}");
            if (databaseType == "PostgreSql")
                _postgreSqlDatabase = TestServer.CreatePostgreSqlDatabase(settings);
            configure?.Invoke(settings);
            var appSettings = new GlobalAppSettings();
            appSettings.AddSource(new MemorySettingsSource(settings));
            appSettings.SetDefaultSource(new MemorySettingsSource(new DynamicSettings().Update("activityReport.enabled", "true")));
            _host = new WebHostController(appSettings, () => TimeSpan.Zero);
            // Start gets empty startup arguments, which ServerStartupArguments reads as a console
            // host, and the URL it returns becomes the client's base address.
            Client = new HttpClient { BaseAddress = new Uri(_host.Start<ServerStartup>(true, new ServerStartupArguments(new string[0]), CancellationToken.None)) };
        }

        public HttpClient Client { get; }

        public T Resolve<T>() => _host.Services.GetRequiredService<T>();

        public Task<ServerUser> AddUserAsync(string username, string password, string email = null, params string[] roles)
        {
            var user = new ServerUser { Username = username, Email = email, Roles = roles };
            // The password is hashed with ASP.NET Core Identity's PasswordHasher, which the tests'
            // Basic sign-ins then accept; a null password leaves the hash null.
            user.PasswordHash = password == null ? null : new PasswordHasher<ServerUser>().HashPassword(user, password);
            return Resolve<IUserDatabase>().SaveUserAsync(user, CancellationToken.None);
        }

        public Task<HttpResponseMessage> GetAsync(string path, string credentials = null, string accept = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            if (credentials != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            if (accept != null)
                request.Headers.Accept.ParseAdd(accept);
            return Client.SendAsync(request);
        }

        public void Dispose()
        {
            // The host is stopped and shut down before the client is disposed and the data folder
            // is deleted.
            _host.Stop();
            _host.Shutdown();
            Client.Dispose();
            try { Directory.Delete(_dataDir, true); } catch (IOException) { }
            if (_postgreSqlDatabase != null)
                TestServer.DropPostgreSqlDatabase(_postgreSqlDatabase);
        }
    }
}
