/*
 * Wires the MS SQL Server storage into an Autofac container. The database provider, sequence and
 * document SQL are registered as single instances, and a DocumentDatabase is bound to the core
 * connection. Two schema updaters are added: one brings the core database to the document schema,
 * and one runs the activity report's version steps in order against the reports connection. Both
 * connections come from GetConnectionInfo, which reads the server connection for a database name
 * under the MsSql key.
 */
using System;
using Autofac;
using Oblatix.ManicTime.Shared;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.MsSql.DatabaseInitialization;
using Shared.Storage.MsSql.DatabaseRegistry;
using Shared.Storage.MsSql.Reporting;
using Shared.Storage.MsSql.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.Sql;
using Shared.Storage.Sequences;

namespace Shared.Storage.MsSql
{
	/// <summary>
	/// The core and report databases on MS SQL Server (databases.Core.MsSql.connectionString,
	/// databases.Reports.MsSql.connectionString). The databases must exist; their tables are
	/// created and upgraded at start.
	/// </summary>
	[DatabaseServiceProvider("MsSql", "Document")]
	public class MsSqlDocumentDatabaseServiceProvider : IDatabaseServiceProvider
	{
		public const string CreateScript =
			"create table Sequence(Name nvarchar(400) not null primary key, Value int not null);" +
			"create table Document(DocumentType varchar(100) not null, Id nvarchar(400) not null, Timestamp varchar(50) null, Data nvarchar(max) not null, primary key(DocumentType, Id));" +
			"create table TimelineChange(TimelineKey nvarchar(100) not null, Sequence int not null, RandomValue int not null, ChangeType int not null, " +
			"EntityType varchar(50) not null, EntityId int not null, OldValues nvarchar(max) not null, NewValues nvarchar(max) not null, IsUndo int not null, CreatedUtcTime datetime2 not null, " +
			"primary key(TimelineKey, Sequence));" +
			"create index IX_TimelineChange_Entity on TimelineChange(TimelineKey, EntityType, EntityId);";

		public void RegisterServices(ContainerBuilder builder)
		{
			// Registered as itself as well as the interface, so the DocumentDatabase factory below
			// can resolve the concrete class.
			builder.RegisterType<MsSqlDatabaseProvider>().AsSelf().As<ISqlDatabaseProvider>().SingleInstance();
			builder.RegisterType<MsSqlDatabaseUpdateProviderFactory>().SingleInstance();
			builder.RegisterType<MsSqlDatabaseRegistryTableProvider>().SingleInstance();
			builder.RegisterType<MsSqlSequence>().As<ISqlSequence>().SingleInstance();
			builder.RegisterType<SqlDocumentDatabaseProvider>().As<ISqlDocumentDatabaseProvider>().SingleInstance();
			// Built by a lambda because it needs the core connection info read from settings at
			// resolve time, which plain type registration cannot supply.
			builder.Register(c => new DocumentDatabase(
					c.Resolve<MsSqlDatabaseProvider>(),
					new SqlDocumentDatabase(c.Resolve<ISqlDocumentDatabaseProvider>(), c.Resolve<ISqlSequence>()),
					GetConnectionInfo(c.Resolve<IGlobalAppSettingsSnapshot>(), "Core")))
				.SingleInstance();
			builder.RegisterSqlDatabaseUpdater<MsSqlDatabaseUpdateProviderFactory, MsSqlDatabaseRegistryTableProvider>(
				c => GetConnectionInfo(c.Resolve<IGlobalAppSettingsSnapshot>(), "Core"), "Document",
				new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), CreateScript));
			builder.RegisterType<MsSqlActivityReportDatabaseProvider>().AsSelf().As<ISqlActivityReportDatabaseProvider>().SingleInstance();
			builder.RegisterInstance(new MsSqlEntityReportDatabaseProvider("Ar_")).As<ISqlEntityReportDatabaseProvider>();
			builder.RegisterSqlDatabaseUpdater<MsSqlDatabaseUpdateProviderFactory, MsSqlDatabaseRegistryTableProvider>(
				c => c.Resolve<MsSqlActivityReportDatabaseProvider>().ConnectionInfo, "ActivityReport",
				new MsSqlActivityReportDbVersionUpdater_2_0_0_0(),
				new MsSqlActivityReportDbVersionUpdater_2_1_0_0(),
				new MsSqlActivityReportDbVersionUpdater_2_2_0_0(),
				new MsSqlActivityReportDbVersionUpdater_2_3_0_0(),
				new MsSqlActivityReportDbVersionUpdater_2_3_1_0(),
				new MsSqlActivityReportDbVersionUpdater_2_4_0_0());
		}

		public static SqlConnectionInfo GetConnectionInfo(IGlobalAppSettingsSnapshot settings, string databaseName) => settings.GetServerConnectionInfo(databaseName, "MsSql");
	}
}
