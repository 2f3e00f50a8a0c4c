using System;
using System.IO;
using System.Threading;
using Autofac;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Shared;
using Shared.Storage.DatabaseInitialization;

namespace ManicTimeServer.Tests
{
    /// <summary>
    /// The program's container, built by the program's own registration from settings over a data
    /// folder of its own; Start initializes the databases as the host does.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        public TestServer(Action<DynamicSettings> configure = null, Action<ContainerBuilder> register = null)
        {
            DataDir = Path.Combine(Path.GetTempPath(), "mts-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            var settings = new DynamicSettings().Update("dataDir", DataDir);
            configure?.Invoke(settings);
            AppSettings = new GlobalAppSettings();
            AppSettings.AddSource(new MemorySettingsSource(settings));
            AppSettings.SetDefaultSource(new MemorySettingsSource(new DynamicSettings().Update("activityReport.enabled", "true")));
            var builder = new ContainerBuilder();
            ServerServices.Register(builder, AppSettings);
            register?.Invoke(builder);
            Container = builder.Build();
        }

        public string DataDir { get; }

        public GlobalAppSettings AppSettings { get; }

        public IContainer Container { get; }

        public T Resolve<T>() => Container.Resolve<T>();

        public bool Start()
        {
            return Resolve<DatabaseInitializer>().InitializeAsync(null, CancellationToken.None).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            Resolve<DatabaseInitializer>().UninitializeAsync(null, CancellationToken.None).GetAwaiter().GetResult();
            Container.Dispose();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
