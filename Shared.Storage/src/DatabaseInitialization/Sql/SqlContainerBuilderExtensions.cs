/*
 * Registers with Autofac a single shared SqlDatabaseUpdater exposed as IDatabaseUpdater. It is
 * built on first resolution from the resolved factory and registry table provider, an optional
 * lock process name provider, the connection info returned by the callback, the database name and
 * the given version updaters.
 */
using System;
using Autofac;
using JetBrains.Annotations;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    public static class SqlContainerBuilderExtensions
    {
        /// <summary>
        /// getConnectionInfo runs inside the registration lambda, so it is invoked when the
        /// singleton is first resolved rather than during this call.
        /// </summary>
        public static void RegisterSqlDatabaseUpdater<TUpdateProviderFactory, TRegistryTableProvider>(
            this ContainerBuilder builder,
            [InstantHandle] Func<IComponentContext, SqlConnectionInfo> getConnectionInfo,
            string databaseName,
            params ISqlDatabaseVersionUpdater[] updaters)
            where TUpdateProviderFactory : ISqlDatabaseUpdaterProviderFactory
            where TRegistryTableProvider : IDatabaseRegistryTableProvider
        {
            builder
                .Register<SqlDatabaseUpdater>(
                    c => new SqlDatabaseUpdater(
                        c.Resolve<TUpdateProviderFactory>(),
                        new DatabaseVersionTable(),
                        new DatabaseRegistryTable(c.Resolve<TRegistryTableProvider>()),
                        c.ResolveOptional<IDatabaseLockCurrentProcessNameProvider>(),
                        getConnectionInfo(c),
                        databaseName,
                        updaters))
                .As<IDatabaseUpdater>()
                .SingleInstance();
        }
    }
}
