/*
 * Registers everything the SQLite document database needs, under the provider attribute values
 * "SQLite" and "Document". It first calls RegisterSQLiteStorage and the document and
 * activity-report registrations. It then builds a singleton DocumentDatabase from three parts: the
 * SQLite database provider, a SqlDocumentDatabase over the document provider and the sequence, and
 * the connection info provider's ConnectionInfo.
 */
using Autofac;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Sequences;
using Shared.Storage.SQLite.DocumentDb;

namespace Shared.Storage.SQLite
{
	[DatabaseServiceProvider("SQLite", "Document")]
	public class SQLiteDocumentDatabaseServiceProvider: IDatabaseServiceProvider
	{
		public void RegisterServices(ContainerBuilder builder)
		{
			builder.RegisterSQLiteStorage();
			// The lambda runs only at resolve time, so the connection info provider registered on
			// the next line is available by then.
			builder.RegisterSQLiteDocumentDatabase(c => c.Resolve<SqLiteDocumentDatabaseConnectionInfoProvider>().ConnectionInfo);
			builder.RegisterType<SqLiteDocumentDatabaseConnectionInfoProvider>().SingleInstance();
			builder.RegisterSQLiteActivityReportDatabase();
			builder
				.Register(c => new DocumentDatabase(
					c.Resolve<SQLiteDatabaseProvider>(),
					new SqlDocumentDatabase(c.Resolve<SQLiteDocumentDatabaseProvider>(), c.Resolve<SQLiteSequence>()),
					c.Resolve<SqLiteDocumentDatabaseConnectionInfoProvider>().ConnectionInfo))
				.SingleInstance();
		}
	}
}
