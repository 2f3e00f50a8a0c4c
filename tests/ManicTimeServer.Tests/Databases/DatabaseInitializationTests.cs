using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.DocumentDb;
using Xunit;

namespace ManicTimeServer.Tests.Databases
{
    [Collection(nameof(ServerProcess))]
    public class DatabaseInitializationTests
    {
        [Fact]
        public async Task AnOlderDatabaseIsUpgradedOnACopyAndKeepsItsData()
        {
            var v1 = new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), "create table Item(Name text); insert into Item values('kept');");
            var v2 = new SqlScriptDatabaseVersionUpdater(new Version(2, 0, 0, 0), "create table Other(Id integer);");
            string dataDir;
            using (var server = new TestServer(register: b => b.RegisterDatabaseUpdater(TestDatabase, "Test", v1)))
            {
                dataDir = server.DataDir;
                Assert.True(server.Start());
                Directory.Move(dataDir, dataDir + ".v1");
            }

            using (var server = new TestServer(register: b => b.RegisterDatabaseUpdater(TestDatabase, "Test", v1, v2)))
            {
                Directory.Delete(server.DataDir);
                Directory.Move(dataDir + ".v1", server.DataDir);
                Assert.True(server.Start());

                using var connection = await server.Resolve<SQLiteDatabaseProvider>().GetNonConnectionPooledDatabase(TestDatabase(server.Container)).OpenConnectionAsync(CancellationToken.None);
                Assert.Equal("kept", connection.EnumerateValues("select Name from Item").Single()[0]);
                Assert.Empty(connection.EnumerateValues("select Id from Other"));
                Assert.Single(Directory.GetFiles(Path.Combine(server.DataDir, "Temp"), "Test.db.Upgrade.Backup*"));
            }
        }

        [Fact]
        public void ADatabaseHeldByAnotherRunningServerIsRefused()
        {
            using var server = new TestServer();
            Assert.True(server.Start());
            Assert.True(File.Exists(Path.Combine(server.DataDir, "ManicTimeCore.db")));

            var port = ServerProcess.FreePort();
            using var other = new ServerProcess($"{{\"dataDir\": \"{server.DataDir}\", \"server\": {{\"url\": \"http://127.0.0.1:{port}\"}}}}");
            Assert.True(other.WaitForOutput("Databases could not be initialized.", TimeSpan.FromSeconds(60)), other.Output);
            Assert.Contains("Cannot acquire lock for database 'Document'", other.Output);
            Assert.DoesNotContain("Listening on", other.Output);
        }

        private static SqlConnectionInfo TestDatabase(IComponentContext context)
        {
            var factory = context.Resolve<ISQLiteConnectionStringFactory>();
            var dataDir = context.Resolve<Oblatix.ManicTime.Shared.IGlobalAppSettingsSnapshot>().Get<string>("dataDir");
            return new SqlConnectionInfo(factory.CreateConnectionString(Path.Combine(dataDir, "Test.db")), null);
        }
    }
}
