using System;
using Autofac;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Sequences;
using Shared.Storage.SQLite.Reporting.ActivityReport;

namespace Shared.Storage.SQLite.DocumentDb
{
	public static class SQLiteDocumentDatabaseContainerBuilderExtensions
	{
		/// <summary>
		/// Registers the document store's SQL and sequence, and the updater that creates and
		/// upgrades the core database.
		/// </summary>
		public static void RegisterSQLiteDocumentDatabase(this ContainerBuilder builder, Func<IComponentContext, SqlConnectionInfo> getConnectionInfo)
		{
			builder.RegisterType<SQLiteDocumentDatabaseProvider>().AsSelf().As<ISqlDocumentDatabaseProvider>().SingleInstance();
			builder.RegisterType<SQLiteSequence>().AsSelf().As<ISqlSequence>().SingleInstance();
			builder.RegisterDatabaseUpdater(getConnectionInfo, "Document",
				new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), SqlDocumentDatabaseProvider.CreateScript));
		}

		/// <summary>
		/// Registers the activity report's SQL and the updater that creates and upgrades the
		/// reports database, one logical database for the whole file. Its document store and
		/// sequence use the same SQL as the core database's.
		/// </summary>
		public static void RegisterSQLiteActivityReportDatabase(this ContainerBuilder builder)
		{
			builder.RegisterType<SQLiteActivityReportDatabaseProvider>().AsSelf().As<ISqlActivityReportDatabaseProvider>().SingleInstance();
			builder.RegisterDatabaseUpdater(c => c.Resolve<SQLiteActivityReportDatabaseProvider>().ConnectionInfo, "ActivityReport",
				new SQLiteActivityReportDbVersionUpdater_2_0_0_0(),
				new SQLiteActivityReportDbVersionUpdater_2_1_0_0(),
				new SQLiteActivityReportDbVersionUpdater_2_2_0_0(),
				new SQLiteActivityReportDbVersionUpdater_2_3_0_0(),
				new SQLiteActivityReportDbVersionUpdater_2_3_1_0(),
				new SQLiteActivityReportDbVersionUpdater_2_4_0_0());
		}
	}
}
