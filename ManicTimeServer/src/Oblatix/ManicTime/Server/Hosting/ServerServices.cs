/*
 * Builds the service container from the settings. A snapshot taken once at the start picks the
 * database provider and the screenshot storage. Each is found by scanning the Shared.*.dll
 * assemblies beside the program for a type with a matching attribute, and that type is created and
 * registers its own services. The remaining registrations set lifetimes: singletons for the shared
 * stores and services, one instance per lifetime scope for request state, and a new instance per
 * resolve where none is given.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using Autofac;
using Microsoft.AspNetCore.Identity;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Store;
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics;
using Oblatix.ManicTime.Server.Handlers.WebSite.Analytics.TimeSheet;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.SharedReports;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Web;
using Shared.Storage;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.Databases;
using Shared.Storage.Users;

namespace Oblatix.ManicTime.Server.Hosting
{
    /// <summary>
    /// The one place that registers the program's services from its settings. Startup calls it
    /// for the web host; tests call it to build the same container.
    /// </summary>
    public static class ServerServices
    {
        /// <summary>
        /// Used when the settings give no database.type.
        /// </summary>
        public const string DefaultDatabaseType = "SQLite";

        public static void Register(ContainerBuilder builder, GlobalAppSettings appSettings)
        {
            // This snapshot decides the database and screenshot parts only once; later setting
            // changes do not switch them.
            var snapshot = appSettings.GetSnapshot();
            builder.RegisterInstance(appSettings);
            // Unlike the snapshot above, each resolve takes a new snapshot from the registered
            // settings.
            builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
            builder.RegisterType<TempFileHandler>().SingleInstance();

            var databaseType = snapshot.Get<string>("database.type") ?? DefaultDatabaseType;
            // The name is matched ignoring case, and only parts with the Document role count; with
            // no match, Register throws and the container is not built.
            var databaseServiceProvider = FindPartType<DatabaseServiceProviderAttribute>(a => a.DatabaseType.EqualsIgnoringCase(databaseType) && a.Role == "Document")
                ?? throw new InvalidOperationException($"Database type '{databaseType}' not found.");
            ((IDatabaseServiceProvider)Activator.CreateInstance(databaseServiceProvider)).RegisterServices(builder);
            builder.RegisterType<DatabaseInitializer>().SingleInstance();
            builder.RegisterStorage();
            builder.RegisterReports();
            builder.RegisterType<ServerSettingsService>().As<IServerSettingsService>().SingleInstance();

            // Per request (a request is a lifetime scope): the signed-in user and what it may do.
            builder.RegisterType<RequestStore>().InstancePerLifetimeScope();
            // Scoped like RequestStore, so one request gets one authorizer.
            builder.RegisterType<Authorizer>().As<IAuthorizer>().InstancePerLifetimeScope();
            // Without a lifetime, these, like Uris, get a new instance at each resolve.
            builder.RegisterType<WebRequest>().As<IWebRequest>();
            builder.RegisterType<Uris>().As<IUris>();
            builder.RegisterInstance(new PasswordHasher<ServerUser>()).As<IPasswordHasher<ServerUser>>();
            builder.RegisterType<PasswordTokenDatabase>().SingleInstance();
            builder.RegisterType<SharedReportsDatabase>().SingleInstance();
            builder.RegisterType<AnalyticsService>().SingleInstance();
            builder.RegisterType<MTGrammarWrapper>().SingleInstance();
            builder.RegisterType<TimeSheetActivityReader>().SingleInstance();

            RegisterScreenshotStorage(builder, snapshot.Get<string>(ScreenshotSettingsExtensions.StorageKey));
        }

        /// <summary>
        /// Registers the screenshot storage part whose [ScreenshotStorageServiceProvider] carries the
        /// configured name, and the store it saves through; none when no storage is named.
        /// </summary>
        private static void RegisterScreenshotStorage(ContainerBuilder builder, string storageName)
        {
            // With no storage named, no screenshot services are registered at all.
            if (string.IsNullOrEmpty(storageName))
                return;

            var serviceProviderType = FindPartType<ScreenshotStorageServiceProviderAttribute>(a => a.Name.EqualsIgnoringCase(storageName))
                ?? throw new InvalidOperationException($"No screenshot storage named '{storageName}'.");
            ((IScreenshotStorageServiceProvider)Activator.CreateInstance(serviceProviderType)).RegisterServices(builder);

            // One subject is registered under both interfaces, so what is pushed through the
            // observer reaches every subscriber of the observable.
            var commited = new Subject<ScreenshotStreamCommitedEvent>();
            builder.RegisterInstance(commited).As<IObservable<ScreenshotStreamCommitedEvent>>().As<IObserver<ScreenshotStreamCommitedEvent>>();
            builder.RegisterType<ScreenshotStore>().SingleInstance();
            builder.RegisterType<ScreenshotDirectoryBuilder>().SingleInstance();
        }

        /// <summary>
        /// The class of the part assemblies beside the program (Shared.*.dll) that carries the
        /// attribute matching the predicate.
        /// </summary>
        private static Type FindPartType<TAttribute>(Func<TAttribute, bool> predicate) where TAttribute : Attribute
        {
            // Loads every matching file's assembly and returns the first type found whose
            // attributes satisfy the predicate, or null, which both callers turn into an
            // exception; when several types match, file order decides.
            return Directory.GetFiles(AppContext.BaseDirectory, "Shared.*.dll")
                .Select(f => Assembly.Load(AssemblyName.GetAssemblyName(f)))
                .SelectMany(a => a.GetTypesOrEmpty())
                .FirstOrDefault(t => t.GetCustomAttributes<TAttribute>().Any(predicate));
        }
    }
}
