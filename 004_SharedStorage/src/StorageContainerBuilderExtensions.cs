using System;
using System.Reactive.Subjects;
using Autofac;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.StartupServices;
using Shared.Storage.Categories;
using Shared.Storage.Teams;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.Diagnostics;
using Shared.Storage.Users;
using Shared.Storage.Users.Caching;

namespace Shared.Storage
{
    public static class StorageContainerBuilderExtensions
    {
        /// <summary>
        /// Registers the stores kept in the core database, with their caches. The database
        /// itself (DocumentDatabase) comes from the database type's service provider.
        /// </summary>
        public static void RegisterStorage(this ContainerBuilder builder)
        {
            builder.RegisterType<TimelineCache>().AsSelf().As<ITimelineCache>().As<IObservable<TimelineCacheUpdated>>().SingleInstance();
            builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
            builder.RegisterType<TimelineEnvironmentDatabase>().SingleInstance();
            builder.RegisterType<TimelineEnvironmentCache>().SingleInstance();
            builder.RegisterType<ServerDeviceInfoReader>().As<IDeviceInfoReader>().SingleInstance();
            builder.RegisterType<UserDatabase>().AsSelf().As<IUserDatabase>().SingleInstance();
            builder.RegisterType<UserCache>().SingleInstance();
            builder.RegisterType<CategoryDatabase>().SingleInstance();
            builder.RegisterType<CategoryCache>().SingleInstance();
            builder.RegisterType<CategoryGroupCache>().SingleInstance();
            builder.RegisterInstance(new Subject<TeamSaved>()).As<IObservable<TeamSaved>>().As<IObserver<TeamSaved>>();
            builder.RegisterType<TeamDatabase>().SingleInstance();
            builder.RegisterType<TeamCache>().SingleInstance();
            builder.RegisterType<TeamCacheRefreshService>().As<IStartupService>().SingleInstance();
        }
    }
}
