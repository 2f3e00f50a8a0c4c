/*
 * Runs the web server for the process. Start builds a host with Autofac and Kestrel, turns SIGTERM
 * into a normal exit, creates the data folders, initializes the databases and screenshot storage,
 * starts each startup service, then starts the host and reports its addresses. Stop undoes this in
 * reverse order, and Shutdown releases the host and the signal hook. Services is null until Start
 * has built the host. The expected order of calls is Start, Stop, Shutdown.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;
using Shared.Storage.DatabaseInitialization;

namespace Server.Shell
{
    /// <summary>
    /// Builds, starts and stops the web host. The caller owns the process lifetime: the host
    /// does not listen for console signals itself.
    /// </summary>
    public class WebHostController
    {
        /// <summary>
        /// Used only when the settings have no server.url value.
        /// </summary>
        public const string DefaultUrl = "http://127.0.0.1:8080";

        private readonly GlobalAppSettings _appSettings;
        private readonly Func<TimeSpan> _getElapsed;
        private IHost _host;
        /// <summary>
        /// Kept so that Shutdown can dispose it, which unregisters the SIGTERM handler.
        /// </summary>
        private PosixSignalRegistration _terminationRegistration;
        /// <summary>
        /// True only after the host has started. If Start stopped early because database setup
        /// failed, Stop skips stopping the host.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Starts empty, so Stop does nothing with startup services when Start never got that far.
        /// </summary>
        private IStartupService[] _startupServices = new IStartupService[0];

        public WebHostController(GlobalAppSettings appSettings, Func<TimeSpan> getElapsed)
        {
            _appSettings = appSettings;
            _getElapsed = getElapsed;
        }

        public IServiceProvider Services => _host?.Services;

        public void Initialize(ServerStartupArguments startupArguments)
        {
            ApplicationLog.WriteInfo($"Initializing server, arguments '{startupArguments.Arguments}', host {HostEnvironment.Type}.");
        }

        /// <summary>
        /// Initializes the databases, starts the host and returns the addresses it listens on;
        /// an empty string when the databases could not be initialized.
        /// </summary>
        public string Start<TStartup>(bool consoleHost, ServerStartupArguments startupArguments, CancellationToken cancellationToken) where TStartup : Startup, new()
        {
            var snapshot = _appSettings.GetSnapshot();
            var url = snapshot.Get<string>("server.url") ?? DefaultUrl;
            // The later IHostLifetime registration is the one the host resolves, so the builder's
            // own lifetime is not used.
            _host = new HostBuilder()
                .UseServiceProviderFactory(new AutofacServiceProviderFactory())
                .ConfigureServices(services => services.AddSingleton<IHostLifetime, CallerLifetime>())
                .ConfigureWebHost(web => web
                    .UseKestrel()
                    .UseUrls(url)
                    .UseStartup(_ => new TStartup { AppSettings = _appSettings }))
                .Build();

            // The runtime ends the process on SIGTERM without raising process exit; turning the
            // signal into an orderly exit lets the caller's exit handlers stop the host.
            _terminationRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                // Setting Cancel first stops the runtime's default termination for this signal.
                Environment.Exit(0);
            });
            Directory.CreateDirectory(snapshot.DataDir());
            Directory.CreateDirectory(snapshot.TempDir());
            // The interval is stored in seconds, so a value of 5 becomes a 5-second TimeSpan. If
            // the setting is absent, null is passed through.
            var retryInterval = snapshot.Get<int?>("database.connectionRetryInterval");
            if (!Services.GetRequiredService<DatabaseInitializer>()
                    .InitializeAsync(retryInterval == null ? (TimeSpan?)null : TimeSpan.FromSeconds(retryInterval.Value), cancellationToken)
                    .GetAwaiter().GetResult())
            {
                // An empty string tells the caller that nothing is listening. The host is already
                // built at this point, so Stop can still uninitialize the databases.
                ConsoleWriter.Error("Databases could not be initialized.");
                return string.Empty;
            }

            // The screenshot storage named in settings gets the place it keeps its files in.
            Services.GetService<IScreenshotStorageProvider>()?.EstablishStorageEnvironmentAsync(cancellationToken).GetAwaiter().GetResult();

            // Startup services run before the host accepts requests. A service that fails is only
            // reported, and Start continues with the next one.
            _startupServices = Services.GetRequiredService<IEnumerable<IStartupService>>().ToArray();
            foreach (var startupService in _startupServices)
            {
                if (startupService.StartAsync(cancellationToken).GetAwaiter().GetResult() != StartupServiceStartResult.Success)
                    ConsoleWriter.Error($"Service '{startupService.GetType().Name}' did not start.");
            }

            _host.StartAsync(cancellationToken).GetAwaiter().GetResult();
            _started = true;

            // The addresses come from the running server, so they show the address Kestrel
            // actually bound.
            var addresses = string.Join(", ", _host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses);
            ConsoleWriter.Info($"Listening on {addresses}.", ConsoleLineEnding.OneBreakLine);
            ConsoleWriter.Info($"Started in {_getElapsed().TotalSeconds:0.0} seconds.", ConsoleLineEnding.OneBreakLine);
            return addresses;
        }

        public void Stop()
        {
            if (_started)
            {
                _host.StopAsync().GetAwaiter().GetResult();
                _started = false;
            }
            // Services are stopped in the reverse of their start order, so a later service stops
            // before any service started ahead of it.
            foreach (var startupService in _startupServices.Reverse())
            {
                startupService.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
            // Clearing the array means a second Stop does not stop the same services again.
            _startupServices = new IStartupService[0];
            // Services is null when Start never built a host; in that case nothing is
            // uninitialized.
            Services?.GetRequiredService<DatabaseInitializer>().UninitializeAsync(null, CancellationToken.None).GetAwaiter().GetResult();
        }

        public void Shutdown()
        {
            _terminationRegistration?.Dispose();
            // The host is disposed only after Stop has run. Setting it to null afterwards makes
            // Services return null.
            _host?.Dispose();
            _host = null;
        }

        /// <summary>
        /// Both methods complete at once. The host therefore neither waits for nor reacts to
        /// console signals, and the caller decides when Stop runs.
        /// </summary>
        private class CallerLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }
    }
}
