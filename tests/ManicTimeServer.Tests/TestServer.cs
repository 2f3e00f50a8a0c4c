/*
 * Builds the server's Autofac container in-process for tests, using ServerServices.Register with
 * in-memory settings that point at a new temp data folder and, on PostgreSQL, a new database
 * created through the login in PostgreSqlConnectionString. Start creates the settings' temp folder
 * and runs DatabaseInitializer; Dispose uninitializes, disposes the container, deletes the folder
 * and drops the database. The static PostgreSQL helpers are shared with RunningServer.
 */
using System;
using System.IO;
using System.Threading;
using Autofac;
using Npgsql;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Shared;
using Shared.Storage.DatabaseInitialization;
using Xunit;

namespace ManicTimeServer.Tests
{
    /// <summary>
    /// The program's container, built by the program's own registration from settings over a data
    /// folder of its own and, on PostgreSQL, a database of its own; Start initializes the
    /// databases as the host does.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        /// <summary>
        /// The database types storage tests run on.
        /// </summary>
        public static TheoryData<string> DatabaseTypes => new TheoryData<string> { "SQLite", "PostgreSql" };

        /// <summary>
        /// A PostgreSQL login that may create databases.
        /// </summary>
        public static string PostgreSqlConnectionString =>
            Environment.GetEnvironmentVariable("TEST_POSTGRESQL_CONNECTION_STRING") ?? "Host=127.0.0.1;Port=5432;Username=mts;Password=mts;Database=postgres";

        /// <summary>
        /// Name of the database this instance created, or null on SQLite; Dispose drops a database
        /// only when this is set.
        /// </summary>
        private readonly string _postgreSqlDatabase;

        public TestServer(Action<DynamicSettings> configure = null, Action<ContainerBuilder> register = null, string databaseType = "SQLite")
        {
            DataDir = Path.Combine(Path.GetTempPath(), "mts-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            var settings = new DynamicSettings().Update("dataDir", DataDir).Update("database.type", databaseType);
            if (databaseType == "PostgreSql")
                _postgreSqlDatabase = CreatePostgreSqlDatabase(settings);
            // The caller's configure delegate runs after the PostgreSQL database is set up, so it
            // can still change the connection string or database type.
            configure?.Invoke(settings);
            AppSettings = new GlobalAppSettings();
            AppSettings.AddSource(new MemorySettingsSource(settings));
            AppSettings.SetDefaultSource(new MemorySettingsSource(new DynamicSettings().Update("activityReport.enabled", "true")));
            var builder = new ContainerBuilder();
            ServerServices.Register(builder, AppSettings);
            // The register delegate runs after the program's registrations, so under Autofac's
            // rule that the last registration wins, a test can replace a service.
            register?.Invoke(builder);
            Container = builder.Build();
        }

        public string DataDir { get; }

        public GlobalAppSettings AppSettings { get; }

        public IContainer Container { get; }

        public T Resolve<T>() => Container.Resolve<T>();

        public bool Start()
        {
            Directory.CreateDirectory(AppSettings.GetSnapshot().TempDir());
            // Returns the initializer's success flag, which every test asserts is true before
            // using the server.
            return Resolve<DatabaseInitializer>().InitializeAsync(null, CancellationToken.None).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            // Uninitialization runs before the container is disposed, because the initializer is
            // resolved from that container.
            Resolve<DatabaseInitializer>().UninitializeAsync(null, CancellationToken.None).GetAwaiter().GetResult();
            Container.Dispose();
            // A folder that cannot be deleted, for instance with a file still open, is left in
            // place rather than failing the test.
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
            if (_postgreSqlDatabase != null)
                DropPostgreSqlDatabase(_postgreSqlDatabase);
        }

        /// <summary>
        /// Points the settings at a new PostgreSQL database of their own and returns its name.
        /// </summary>
        public static string CreatePostgreSqlDatabase(DynamicSettings settings)
        {
            // The N format gives 32 lowercase hex digits with no dashes, so the name is a valid
            // unquoted PostgreSQL identifier.
            var database = "mts_" + Guid.NewGuid().ToString("N");
            ExecutePostgreSql($"create database {database}");
            settings.Update("database.type", "PostgreSql")
                .Update("databases.Core.PostgreSql.connectionString", new NpgsqlConnectionStringBuilder(PostgreSqlConnectionString) { Database = database }.ConnectionString);
            return database;
        }

        public static void DropPostgreSqlDatabase(string database)
        {
            // Pooled connections to the test database are closed first, and with (force) ends any
            // sessions still open, so the drop is not blocked.
            NpgsqlConnection.ClearAllPools();
            ExecutePostgreSql($"drop database {database} with (force)");
        }

        private static void ExecutePostgreSql(string sql)
        {
            // Each statement opens its own connection to the base login's database, since a
            // database cannot be dropped by a session connected to it.
            using var connection = new NpgsqlConnection(PostgreSqlConnectionString);
            connection.Open();
            using var command = new NpgsqlCommand(sql, connection);
            command.ExecuteNonQuery();
        }
    }
}
