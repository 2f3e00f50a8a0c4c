using System;
using Autofac;
using Oblatix.ManicTime.Shared;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.PostgreSql.DatabaseInitialization;
using Shared.Storage.PostgreSql.DatabaseRegistry;
using Shared.Storage.PostgreSql.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Sequences;

namespace Shared.Storage.PostgreSql
{
    /// <summary>
    /// The core and report databases on PostgreSQL (databases.Core.PostgreSql.connectionString,
    /// databases.Reports.PostgreSql.connectionString). The databases must exist; their tables are
    /// created and upgraded at start.
    /// </summary>
    [DatabaseServiceProvider("PostgreSql", "Document")]
    public class PostgreSqlDocumentDatabaseServiceProvider : IDatabaseServiceProvider
    {
        public void RegisterServices(ContainerBuilder builder)
        {
            builder.RegisterType<PostgreSqlDatabaseProvider>().AsSelf().As<ISqlDatabaseProvider>().SingleInstance();
            builder.RegisterType<PostgreSqlDatabaseUpdateProviderFactory>().SingleInstance();
            builder.RegisterType<PostgreSqlDatabaseRegistryTableProvider>().SingleInstance();
            builder.RegisterType<PostgreSqlSequence>().As<ISqlSequence>().SingleInstance();
            builder.RegisterType<SqlDocumentDatabaseProvider>().As<ISqlDocumentDatabaseProvider>().SingleInstance();
            builder.Register(c => new DocumentDatabase(
                    c.Resolve<PostgreSqlDatabaseProvider>(),
                    new SqlDocumentDatabase(c.Resolve<ISqlDocumentDatabaseProvider>(), c.Resolve<ISqlSequence>()),
                    GetConnectionInfo(c.Resolve<IGlobalAppSettingsSnapshot>(), "Core")))
                .SingleInstance();
            builder.RegisterSqlDatabaseUpdater<PostgreSqlDatabaseUpdateProviderFactory, PostgreSqlDatabaseRegistryTableProvider>(
                c => GetConnectionInfo(c.Resolve<IGlobalAppSettingsSnapshot>(), "Core"), "Document",
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), SqlDocumentDatabaseProvider.CreateScript));
            builder.RegisterType<PostgreSqlActivityReportDatabaseProvider>().AsSelf().As<ISqlActivityReportDatabaseProvider>().SingleInstance();
            builder.RegisterSqlDatabaseUpdater<PostgreSqlDatabaseUpdateProviderFactory, PostgreSqlDatabaseRegistryTableProvider>(
                c => c.Resolve<PostgreSqlActivityReportDatabaseProvider>().ConnectionInfo, "ActivityReport",
                new PostgreSqlActivityReportDbVersionUpdater_2_0_0_0(),
                new PostgreSqlActivityReportDbVersionUpdater_2_1_0_0(),
                new PostgreSqlActivityReportDbVersionUpdater_2_2_0_0(),
                new PostgreSqlActivityReportDbVersionUpdater_2_3_0_0(),
                new PostgreSqlActivityReportDbVersionUpdater_2_3_1_0(),
                new PostgreSqlActivityReportDbVersionUpdater_2_4_0_0());
        }

        /// <summary>
        /// The connection string of the database from settings; the reports database defaults to
        /// the core database.
        /// </summary>
        public static SqlConnectionInfo GetConnectionInfo(IGlobalAppSettingsSnapshot settings, string databaseName)
        {
            var connectionString = settings.GetConnectionString(databaseName, "PostgreSql") ?? settings.GetConnectionString("Core", "PostgreSql")
                ?? throw new InvalidOperationException("Setting databases.Core.PostgreSql.connectionString is required.");
            return new SqlConnectionInfo(connectionString, null);
        }
    }
}
