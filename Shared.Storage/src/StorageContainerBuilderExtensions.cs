/*
 * Registers the storage and reporting services with Autofac. RegisterStorage wires the core stores
 * and their in-memory caches. RegisterReports wires report generation, the report SQL stores and
 * their table providers, which all share the "Ar_" table prefix. Every registration here yields
 * one shared instance, so each cache, subject and provider is the same object for everyone who
 * resolves it.
 */
using System;
using System.Reactive.Subjects;
using Autofac;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.StartupServices;
using Shared.Storage.Categories;
using Shared.Storage.DocumentDb;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.ActivityReader;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.CategoryReporting.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.EnvironmentReporting.Sql;
using Shared.Storage.Reporting.ReportQueries.Tags;
using Shared.Storage.Reporting.Sql;
using Shared.Storage.Reporting.TeamReporting.Sql;
using Shared.Storage.Reporting.UserReporting.Sql;
using Shared.Storage.Sequences;
using Shared.Storage.Teams;
using Shared.Storage.TimelineEntities;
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
            // One TimelineCache serves as itself, as ITimelineCache and as the source of
            // TimelineCacheUpdated events, so readers and subscribers see the same state and
            // updates.
            builder.RegisterType<TimelineCache>().AsSelf().As<ITimelineCache>().As<IObservable<TimelineCacheUpdated>>().SingleInstance();
            // TimelineCache takes this service as Lazy<ITimelineService>, which Autofac supplies,
            // so it is resolved only on the cache's first use.
            builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
            builder.RegisterType<TimelineEnvironmentDatabase>().SingleInstance();
            builder.RegisterType<TimelineEnvironmentCache>().SingleInstance();
            builder.RegisterType<ServerDeviceInfoReader>().As<IDeviceInfoReader>().SingleInstance();
            // Resolvable both as UserDatabase and as IUserDatabase, with one shared instance
            // behind both.
            builder.RegisterType<UserDatabase>().AsSelf().As<IUserDatabase>().SingleInstance();
            builder.RegisterType<UserCache>().SingleInstance();
            builder.RegisterType<CategoryDatabase>().SingleInstance();
            builder.RegisterType<CategoryCache>().SingleInstance();
            builder.RegisterType<CategoryGroupCache>().SingleInstance();
            // One Subject serves both sides: TeamDatabase pushes TeamSaved into it as IObserver,
            // and every IObservable<TeamSaved> consumer receives those events.
            builder.RegisterInstance(new Subject<TeamSaved>()).As<IObservable<TeamSaved>>().As<IObserver<TeamSaved>>();
            builder.RegisterType<TeamDatabase>().SingleInstance();
            builder.RegisterType<TeamCache>().SingleInstance();
            // Resolvable only as IStartupService, so it runs with the other startup services.
            builder.RegisterType<TeamCacheRefreshService>().As<IStartupService>().SingleInstance();
        }

        /// <summary>
        /// Registers the report generators and the report database's stores. The database type's
        /// service provider registers the report database's connection and SQL
        /// (ISqlActivityReportDatabaseProvider, ISqlDocumentDatabaseProvider, ISqlSequence).
        /// </summary>
        public static void RegisterReports(this ContainerBuilder builder)
        {
            // Every report table provider below gets this prefix, so for example the team table
            // becomes "Ar_Team".
            const string tablePrefix = "Ar_";
            builder.RegisterType<ReportGeneratorRegistry>().SingleInstance();
            builder.RegisterType<ReportGarbageCollector>().SingleInstance();
            builder.RegisterType<ReportUpdateController>().SingleInstance();
            // ReportUpdateService is exposed only as IStartupService, not under its own type.
            builder.RegisterType<ReportUpdateService>().As<IStartupService>().SingleInstance();
            builder.RegisterType<ReportService>().SingleInstance();
            builder.RegisterType<ActivityReportGenerator>().SingleInstance();
            builder.RegisterType<SqlActivityReportDatabase>().As<IActivityReportDatabase>().SingleInstance();
            builder.RegisterType<SqlReportingDatabase>().SingleInstance();
            // The entity report cache also serves as the source of ReportSaved events.
            builder.RegisterType<SqlEntityReportCache>().AsSelf().As<IObservable<ReportSaved>>().SingleInstance();
            builder.RegisterType<SqlActivityReportCache>().SingleInstance();
            builder.RegisterType<CommonReportingQueries>().SingleInstance();
            // Built by hand from the document database provider and ISqlSequence that the database
            // type registers. Resolving it throws if either is missing.
            builder.Register(c => new SqlDocumentDatabase(c.Resolve<ISqlDocumentDatabaseProvider>(), c.Resolve<ISqlSequence>())).SingleInstance();
            // A database part that writes the Key column its own way registers its provider first.
            builder.RegisterInstance(new SqlEntityReportDatabaseProvider(tablePrefix)).As<ISqlEntityReportDatabaseProvider>().PreserveExistingDefaults();
            // These providers, unlike the entity one above, lack PreserveExistingDefaults. A later
            // registration of the same interface would therefore become the default in their
            // place.
            builder.RegisterInstance(new SqlUserReportDatabaseProvider(tablePrefix)).As<ISqlUserReportDatabaseProvider>();
            builder.RegisterInstance(new SqlTeamReportDatabaseProvider(tablePrefix)).As<ISqlTeamReportDatabaseProvider>();
            builder.RegisterInstance(new SqlCategoryReportDatabaseProvider(tablePrefix)).As<ISqlCategoryReportDatabaseProvider>();
            builder.RegisterInstance(new SqlEnvironmentReportDatabaseProvider(tablePrefix)).As<ISqlEnvironmentReportDatabaseProvider>();
            builder.RegisterType<TagReports>().SingleInstance();
            // Resolvable only through IActivityReader.
            builder.RegisterType<ActivityReader>().As<IActivityReader>().SingleInstance();
            builder.RegisterType<TimelineEntityService>().SingleInstance();
            builder.RegisterType<ActivityServiceChangeGenerator>().SingleInstance();
            builder.RegisterType<GroupListServiceChangeGenerator>().SingleInstance();
            builder.RegisterType<FolderReader>().SingleInstance();
        }
    }
}
