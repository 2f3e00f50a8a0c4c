using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DocumentDb;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.DatabaseRegistry;
using Xunit;

namespace ManicTimeServer.Tests.Databases
{
    public class RegistryAndSequenceTests
    {
        [Fact]
        public async Task ARegistryChangeNamingAStaleTimestampIsRefused()
        {
            using var server = new TestServer();
            Assert.True(server.Start());
            var registry = new DatabaseRegistryTable(server.Resolve<SQLiteDatabaseRegistryTableProvider>());
            using var connection = await server.Resolve<DocumentDatabase>().Database.OpenConnectionAsync(CancellationToken.None);

            var created = await registry.SetAsync(connection, "Test/Key", "a", null, CancellationToken.None);
            var updated = await registry.SetAsync(connection, "Test/Key", "b", created.Timestamp, CancellationToken.None);

            await Assert.ThrowsAsync<DBConcurrencyException>(() => registry.SetAsync(connection, "Test/Key", "c", created.Timestamp, CancellationToken.None));
            await Assert.ThrowsAsync<DBConcurrencyException>(() => registry.DeleteAsync(connection, "Test/Key", created.Timestamp, CancellationToken.None));
            Assert.Equal("b", registry.GetByKey(connection, "Test/Key").Value);
            await registry.DeleteAsync(connection, "Test/Key", updated.Timestamp, CancellationToken.None);
            Assert.Null(registry.GetByKey(connection, "Test/Key"));
        }

        [Fact]
        public async Task ASequenceReservesBlocksAndReturnsTheirFirstValue()
        {
            using var server = new TestServer();
            Assert.True(server.Start());
            var sequence = server.Resolve<SQLiteSequence>();
            using var transaction = await server.Resolve<DocumentDatabase>().Database.StartTransactionAsync(CancellationToken.None);

            Assert.Equal(1, await sequence.GetNextValueAsync(transaction, "Test", 5, true, CancellationToken.None));
            Assert.Equal(6, await sequence.GetNextValueAsync(transaction, "Test", 2, true, CancellationToken.None));
            Assert.Equal(7, await sequence.GetCurrentValueAsync(transaction, "Test", CancellationToken.None));
            Assert.True(await sequence.DeleteAsync(transaction, "Test", CancellationToken.None));
            Assert.Null(await sequence.GetCurrentValueAsync(transaction, "Test", CancellationToken.None));
        }
    }
}
