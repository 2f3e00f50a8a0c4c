/*
 * Runs database start-up checks against real servers for each database type that TestServer lists.
 * An upgrade test registers an extra "Test" database whose versioned SQL scripts must run in order
 * on an older copy, keeping its rows. Two lock tests check that a database already claimed by a
 * live process is refused. One starts a second server process on the same data. The other writes a
 * lock entry for a sleeping process by hand into the registry table. The helpers choose SQLite or
 * PostgreSQL registration and connection info, so one test body serves both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Data.Sqlite;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.DocumentDb;
using Newtonsoft.Json.Linq;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.PostgreSql;
using Shared.Storage.PostgreSql.DatabaseInitialization;
using Shared.Storage.PostgreSql.DatabaseRegistry;
using Xunit;

namespace ManicTimeServer.Tests.Databases
{
    /// <summary>
    /// Tests in this collection share the ServerProcess fixture group, so xUnit runs them one at a
    /// time.
    /// </summary>
    [Collection(nameof(ServerProcess))]
    public class DatabaseInitializationTests
    {
        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public async Task AnOlderDatabaseIsUpgradedAndKeepsItsData(string databaseType)
        {
            // Version 1 creates Item with one row. Version 2 only adds an empty Other table, so
            // after the upgrade both the old row and the new table must exist.
            var v1 = new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), "create table Item(Name varchar(10)); insert into Item values('kept');");
            var v2 = new SqlScriptDatabaseVersionUpdater(new Version(2, 0, 0, 0), "create table Other(Id integer);");
            using var older = new TestServer(register: b => RegisterTestDatabase(b, databaseType, v1), databaseType: databaseType);
            Assert.True(older.Start());
            // The first server is uninitialized before a second server is built over the same
            // data.
            await older.Resolve<DatabaseInitializer>().UninitializeAsync(null, CancellationToken.None);

            var olderSettings = older.AppSettings.GetSnapshot();
            // The second server reuses the data directory and the Core PostgreSQL connection
            // string, so it opens the same database. With v1 and v2 registered, it finds a
            // version-1 database and must apply only v2.
            using var server = new TestServer(s => s.Update("dataDir", older.DataDir).Update(CoreConnectionString, olderSettings.Get<string>(CoreConnectionString)),
                b => RegisterTestDatabase(b, databaseType, v1, v2), databaseType);
            Assert.True(server.Start());

            using var connection = await server.Resolve<ISqlDatabaseProvider>().GetDatabase(TestDatabase(server.Container, databaseType)).OpenConnectionAsync(CancellationToken.None);
            Assert.Equal("kept", connection.EnumerateValues("select Name from Item").Single()[0]);
            Assert.Empty(connection.EnumerateValues("select Id from Other"));
            // For SQLite, exactly one upgrade backup of Test.db is expected in the Temp folder.
            if (databaseType == "SQLite")
                Assert.Single(Directory.GetFiles(Path.Combine(older.DataDir, "Temp"), "Test.db.Upgrade.Backup*"));
        }

        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public void ADatabaseHeldByAnotherRunningServerIsRefused(string databaseType)
        {
            using var server = new TestServer(databaseType: databaseType);
            Assert.True(server.Start());

            // The second process gets its own free port, so a failure can only come from the
            // database lock.
            var port = ServerProcess.FreePort();
            var settings = server.AppSettings.GetSnapshot();
            var json = new JObject
            {
                ["dataDir"] = server.DataDir,
                ["server"] = new JObject { ["url"] = $"http://127.0.0.1:{port}" },
                ["database"] = new JObject { ["type"] = databaseType },
                ["databases"] = new JObject { ["Core"] = new JObject { ["PostgreSql"] = new JObject { ["connectionString"] = settings.Get<string>(CoreConnectionString) } } }
            };
            using var other = new ServerProcess(json.ToString());
            // The process output is passed as the assertion message, so a timeout shows what the
            // process printed instead.
            Assert.True(other.WaitForOutput("Databases could not be initialized.", TimeSpan.FromSeconds(60)), other.Output);
            Assert.Contains("Cannot acquire lock for database 'Document'", other.Output);
            // Without "Listening on" in the output, the refused process never began serving
            // requests.
            Assert.DoesNotContain("Listening on", other.Output);
        }

        [Fact]
        public async Task ALockHeldUnderTheProgramsLockNameByAnotherRunningProcessIsRefused()
        {
            // This server's process name is fixed as "Server", so the hand-written lock below
            // names this program while holding another process's id.
            using var server = new TestServer(register: b => b.RegisterInstance<IDatabaseLockCurrentProcessNameProvider>(new LockName()));
            Assert.True(server.Start());
            var document = server.Resolve<IEnumerable<IDatabaseUpdater>>().Single(u => u.DatabaseName == "Document");

            // The sleep process is a live process other than the test, and its id goes into the
            // lock entry.
            using var holder = Process.Start("sleep", "60");
            using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(server.DataDir, "ManicTimeCore.db"), Pooling = false }.ConnectionString))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "update Registry set Value = @Value where RegistryKey = 'Database/Document/Lock'";
                command.Parameters.AddWithValue("@Value", $"{{\"ProcessId\":{holder.Id},\"ProcessName\":\"Server\"}}");
                // Exactly one row must change, which shows the Document lock entry already exists
                // after start-up.
                Assert.Equal(1, command.ExecuteNonQuery());
            }
            Assert.False(await document.LockDatabaseAsync(CancellationToken.None));

            // Once the holder has exited, the same lock attempt must succeed.
            holder.Kill();
            holder.WaitForExit();
            Assert.True(await document.LockDatabaseAsync(CancellationToken.None));
        }

        private class LockName : IDatabaseLockCurrentProcessNameProvider
        {
            public string GetCurrentProcessName() => "Server";
        }

        /// <summary>
        /// The same setting key is read from the first server and written into the second, so both
        /// point at one PostgreSQL database.
        /// </summary>
        private const string CoreConnectionString = "databases.Core.PostgreSql.connectionString";

        private static void RegisterTestDatabase(ContainerBuilder builder, string databaseType, params ISqlDatabaseVersionUpdater[] updaters)
        {
            // SQLite uses the plain updater registration. Other types use the PostgreSQL update
            // provider and registry table types.
            if (databaseType == "SQLite")
                builder.RegisterDatabaseUpdater(c => TestDatabase(c, databaseType), "Test", updaters);
            else
                builder.RegisterSqlDatabaseUpdater<PostgreSqlDatabaseUpdateProviderFactory, PostgreSqlDatabaseRegistryTableProvider>(c => TestDatabase(c, databaseType), "Test", updaters);
        }

        private static SqlConnectionInfo TestDatabase(IComponentContext context, string databaseType)
        {
            var settings = context.Resolve<Oblatix.ManicTime.Shared.IGlobalAppSettingsSnapshot>();
            // For non-SQLite types, the Test database uses Core's PostgreSQL connection info. For
            // SQLite it is a separate Test.db in the data directory.
            if (databaseType != "SQLite")
                return PostgreSqlDocumentDatabaseServiceProvider.GetConnectionInfo(settings, "Core");
            var factory = context.Resolve<ISQLiteConnectionStringFactory>();
            return new SqlConnectionInfo(factory.CreateConnectionString(Path.Combine(settings.Get<string>("dataDir"), "Test.db")), null);
        }
    }
}
