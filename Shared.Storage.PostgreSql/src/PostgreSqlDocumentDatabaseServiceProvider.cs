/*
 * Wires PostgreSQL storage into an Autofac container. It registers the provider, update factory,
 * registry table provider, sequence and document SQL as single instances, plus a DocumentDatabase
 * on the core connection. It also adds schema updaters for the core document schema and for the
 * activity report's version steps. GetConnectionInfo reads each connection from settings under the
 * PostgreSql key.
 */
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
            // Registered as itself too, so the DocumentDatabase factory can resolve the concrete
            // PostgreSqlDatabaseProvider.
            builder.RegisterType<PostgreSqlDatabaseProvider>().AsSelf().As<ISqlDatabaseProvider>().SingleInstance();
            builder.RegisterType<PostgreSqlDatabaseUpdateProviderFactory>().SingleInstance();
            builder.RegisterType<PostgreSqlDatabaseRegistryTableProvider>().SingleInstance();
            builder.RegisterType<PostgreSqlSequence>().As<ISqlSequence>().SingleInstance();
            builder.RegisterType<SqlDocumentDatabaseProvider>().As<ISqlDocumentDatabaseProvider>().SingleInstance();
            // The lambda runs at resolve time, so settings are read when the single instance is
            // first built.
            builder.Register(c => new DocumentDatabase(
                    c.Resolve<PostgreSqlDatabaseProvider>(),
                    new SqlDocumentDatabase(c.Resolve<ISqlDocumentDatabaseProvider>(), c.Resolve<ISqlSequence>()),
                    GetConnectionInfo(c.Resolve<IGlobalAppSettingsSnapshot>(), "Core")))
                .SingleInstance();
            // Uses the shared create script from SqlDocumentDatabaseProvider, unlike the MS SQL
            // registration, which has its own T-SQL.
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
        /// The database name, for example "Core", selects the settings section; the server key is
        /// fixed to PostgreSql.
        /// </summary>
        public static SqlConnectionInfo GetConnectionInfo(IGlobalAppSettingsSnapshot settings, string databaseName) => settings.GetServerConnectionInfo(databaseName, "PostgreSql");
    }
}
