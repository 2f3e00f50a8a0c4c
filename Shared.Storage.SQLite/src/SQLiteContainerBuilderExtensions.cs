/*
 * Registers the SQLite storage services in an Autofac container builder, picking platform-specific
 * implementations by scanning loaded assemblies for exactly one concrete class per interface. The
 * database provider and connection string factory implementations are required, and a missing one
 * throws. Backup and encryption implementations are registered only when a class for them is
 * found. The shared SQLite types are registered as singletons. RegisterDatabaseUpdater then wires
 * version updaters to the update provider factory and the registry table provider that
 * RegisterSQLiteStorage registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.DatabaseBackup;
using Shared.Storage.DatabaseEncryption;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Sequences;
using Shared.Storage.SQLite.DatabaseBackup;
using Shared.Storage.SQLite.DatabaseEncryption;
using Shared.Storage.SQLite.DatabaseInitialization;

namespace Shared.Storage.SQLite
{
	public static class SQLiteContainerBuilderExtensions
	{
		/// <summary>
		/// Static set shared by all callers that remembers each builder already processed, so a
		/// repeated call on the same builder registers nothing a second time.
		/// </summary>
		private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();

		/// <summary>Registers SQLite service based on appropriate platform specific SQLite provider assembly.</summary>
		public static void RegisterSQLiteStorage(this ContainerBuilder builder)
		{
			// HashSet.Add returns false for a builder already in the set, so the second and later
			// calls on it return here.
			if (!_registeredBuilders.Add(builder))
			{
				return;
			}
			var platformSqliteDatabaseProviderType = FindPlatformProviderType<ISQLiteDatabaseProvider>();
			if (platformSqliteDatabaseProviderType == null)
			{
				throw new InvalidOperationException($"Platform specific SQLite provider '{typeof(ISQLiteDatabaseProvider)}' not found");
			}
			builder.RegisterType(platformSqliteDatabaseProviderType).As<ISQLiteDatabaseProvider>().SingleInstance();
			var platformSqliteConnectionStringFactoryType = FindPlatformProviderType<ISQLiteConnectionStringFactory>();
			if (platformSqliteConnectionStringFactoryType == null)
			{
				throw new InvalidOperationException($"Platform specific SQLite provider '{typeof(ISQLiteConnectionStringFactory)}' not found");
			}
			builder.RegisterType(platformSqliteConnectionStringFactoryType).As<ISQLiteConnectionStringFactory>().SingleInstance();
			var platformSqliteDatabaseBackupServiceType = FindPlatformProviderType<ISQLiteDatabaseBackupService>();
			// Backup and encryption are optional: when no implementing class exists,
			// IDatabaseBackupService or IDatabaseEncryptionService is left unregistered here. The
			// found class is exposed under the general interface, not the SQLite-specific one.
			if (platformSqliteDatabaseBackupServiceType != null)
			{
				builder.RegisterType(platformSqliteDatabaseBackupServiceType).As<IDatabaseBackupService>().SingleInstance();
			}
			var platformSqliteDatabaseEncryptionServiceType = FindPlatformProviderType<ISQLiteDatabaseEncryptionService>();
			if (platformSqliteDatabaseEncryptionServiceType != null)
			{
				builder.RegisterType(platformSqliteDatabaseEncryptionServiceType).As<IDatabaseEncryptionService>().SingleInstance();
			}
			// Exposed both as itself and as ISqlDatabaseProvider, because the document database
			// registration resolves the concrete SQLiteDatabaseProvider directly.
			builder.RegisterType<SQLiteDatabaseProvider>().AsSelf().As<ISqlDatabaseProvider>().SingleInstance();
			builder.RegisterType<SQLiteDatabaseUpdateProviderFactory>().SingleInstance();
			builder.RegisterType<DatabaseRegistry.SQLiteDatabaseRegistryTableProvider>().SingleInstance();
		}

		public static void RegisterDatabaseUpdater(this ContainerBuilder builder, Func<IComponentContext, SqlConnectionInfo> getConnectionInfo, string databaseName, params ISqlDatabaseVersionUpdater[] updaters)
		{
			builder.RegisterSqlDatabaseUpdater<SQLiteDatabaseUpdateProviderFactory, DatabaseRegistry.SQLiteDatabaseRegistryTableProvider>(getConnectionInfo, databaseName, updaters);
		}

		/// <summary>
		/// Scans only assemblies already loaded into the current AppDomain at call time, so the
		/// platform assembly must be loaded before registration, and dynamic assemblies are
		/// skipped. Returns null when no concrete class implements T and the single type when
		/// exactly one does. When two or more do, it throws and lists their full names.
		/// </summary>
		private static Type FindPlatformProviderType<T>()
		{
			var platformSqliteDatabaseProviderTypes = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
				.SelectMany(a => a.GetTypesOrEmpty())
				.Where(t => t.IsClass && !t.IsAbstract && t.ImplementsInterface<T>()).ToArray();
			if (platformSqliteDatabaseProviderTypes.Length == 0)
			{
				return null;
			}
			if (platformSqliteDatabaseProviderTypes.Length > 1)
			{
				throw new InvalidOperationException($"Multiple platform specific SQLite providers '{typeof(T)}' found: {string.Join(", ", platformSqliteDatabaseProviderTypes.Select(t => t.FullName))}");
			}
			return platformSqliteDatabaseProviderTypes.Single();
		}
	}
}
