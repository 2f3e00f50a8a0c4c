using System;
using Autofac;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Sequences;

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
			builder.RegisterType<SQLiteDocumentDatabaseProvider>().SingleInstance();
			builder.RegisterType<SQLiteSequence>().AsSelf().As<ISqlSequence>().SingleInstance();
			builder.RegisterDatabaseUpdater(getConnectionInfo, "Document",
				new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), SqlDocumentDatabaseProvider.CreateScript));
		}
	}
}
