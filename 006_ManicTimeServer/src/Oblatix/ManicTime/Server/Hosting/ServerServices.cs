using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Runtime.Loader;
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Store;

namespace Oblatix.ManicTime.Server.Hosting
{
    /// <summary>
    /// The one place that registers the program's services from its settings. Startup calls it
    /// for the web host; tests call it to build the same container.
    /// </summary>
    public static class ServerServices
    {
        public static void Register(ContainerBuilder builder, GlobalAppSettings appSettings)
        {
            builder.RegisterInstance(appSettings);
            builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
            RegisterScreenshotStorage(builder, appSettings.GetSnapshot().Get<string>(ScreenshotSettingsExtensions.StorageKey));
        }

        /// <summary>
        /// The part assemblies beside the program (Shared.*.dll).
        /// </summary>
        internal static IEnumerable<Assembly> LoadPartAssemblies()
        {
            return Directory.GetFiles(AppContext.BaseDirectory, "Shared.*.dll").Select(AssemblyLoadContext.Default.LoadFromAssemblyPath);
        }

        /// <summary>
        /// Registers the screenshot storage part whose [ScreenshotStorageServiceProvider] carries the
        /// configured name, and the store it saves through; none when no storage is named.
        /// </summary>
        private static void RegisterScreenshotStorage(ContainerBuilder builder, string storageName)
        {
            if (string.IsNullOrEmpty(storageName))
                return;

            var serviceProviderType = LoadPartAssemblies()
                .SelectMany(a => a.GetExportedTypes())
                .FirstOrDefault(t => t.GetCustomAttribute<ScreenshotStorageServiceProviderAttribute>()?.Name.EqualsIgnoringCase(storageName) == true)
                ?? throw new InvalidOperationException($"No screenshot storage named '{storageName}'.");
            ((IScreenshotStorageServiceProvider)Activator.CreateInstance(serviceProviderType)).RegisterServices(builder);

            var commited = new Subject<ScreenshotStreamCommitedEvent>();
            builder.RegisterInstance(commited).As<IObservable<ScreenshotStreamCommitedEvent>>().As<IObserver<ScreenshotStreamCommitedEvent>>();
            builder.RegisterType<ScreenshotStore>().SingleInstance();
            builder.RegisterType<ScreenshotDirectoryBuilder>().SingleInstance();
        }
    }
}
