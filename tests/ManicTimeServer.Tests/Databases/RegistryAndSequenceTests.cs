/*
 * Checks two storage building blocks on every database type that TestServer lists. The first is
 * the key-value registry, where each write names the timestamp it last saw. The second is a named
 * sequence that hands out blocks of values. Each test starts its own server and resolves the
 * implementation that matches the database type. It then works on a single connection or
 * transaction.
 */
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DocumentDb;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.DatabaseRegistry;
using Shared.Storage.PostgreSql.DatabaseRegistry;
using Shared.Storage.Sequences;
using Xunit;

namespace ManicTimeServer.Tests.Databases
{
    public class RegistryAndSequenceTests
    {
        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public async Task ARegistryChangeNamingAStaleTimestampIsRefused(string databaseType)
        {
            using var server = new TestServer(databaseType: databaseType);
            // PostgreSql gets its own registry table provider, and every other database type uses
            // the SQLite one.
            IDatabaseRegistryTableProvider provider = databaseType == "PostgreSql"
                ? server.Resolve<PostgreSqlDatabaseRegistryTableProvider>()
                : server.Resolve<SQLiteDatabaseRegistryTableProvider>();
            Assert.True(server.Start());
            var registry = new DatabaseRegistryTable(provider);
            using var connection = await server.Resolve<DocumentDatabase>().Database.OpenConnectionAsync(CancellationToken.None);

            // A null expected timestamp creates the key, and the returned record carries the
            // timestamp that the next set or delete must name.
            var created = await registry.SetAsync(connection, "Test/Key", "a", null, CancellationToken.None);
            // After this update, created.Timestamp is stale, so later calls that pass it stand for
            // a writer that last saw "a" and not "b".
            var updated = await registry.SetAsync(connection, "Test/Key", "b", created.Timestamp, CancellationToken.None);

            // Both a set and a delete that name the stale timestamp throw DBConcurrencyException,
            // and the read below shows the refused calls left "b" in place.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => registry.SetAsync(connection, "Test/Key", "c", created.Timestamp, CancellationToken.None));
            await Assert.ThrowsAsync<DBConcurrencyException>(() => registry.DeleteAsync(connection, "Test/Key", created.Timestamp, CancellationToken.None));
            Assert.Equal("b", registry.GetByKey(connection, "Test/Key").Value);
            // A delete that names the current timestamp succeeds, and GetByKey then returns null
            // for the missing key instead of throwing.
            await registry.DeleteAsync(connection, "Test/Key", updated.Timestamp, CancellationToken.None);
            Assert.Null(registry.GetByKey(connection, "Test/Key"));
        }

        [Theory, MemberData(nameof(TestServer.DatabaseTypes), MemberType = typeof(TestServer))]
        public async Task ASequenceReservesBlocksAndReturnsTheirFirstValue(string databaseType)
        {
            using var server = new TestServer(databaseType: databaseType);
            Assert.True(server.Start());
            // SQLite resolves the concrete SQLiteSequence, and the other database types go through
            // ISqlSequence.
            var sequence = databaseType == "SQLite" ? server.Resolve<SQLiteSequence>() : server.Resolve<ISqlSequence>();
            using var transaction = await server.Resolve<DocumentDatabase>().Database.StartTransactionAsync(CancellationToken.None);

            // Reserving 5 on a new sequence returns its first value 1, so 1-5 are taken; the next
            // block of 2 starts at 6 and takes 6-7, which is why the current value reads 7.
            Assert.Equal(1, await sequence.GetNextValueAsync(transaction, "Test", 5, true, CancellationToken.None));
            Assert.Equal(6, await sequence.GetNextValueAsync(transaction, "Test", 2, true, CancellationToken.None));
            Assert.Equal(7, await sequence.GetCurrentValueAsync(transaction, "Test", CancellationToken.None));
            // DeleteAsync returns true for a sequence that exists, and a deleted sequence has no
            // current value (null) rather than 0.
            Assert.True(await sequence.DeleteAsync(transaction, "Test", CancellationToken.None));
            Assert.Null(await sequence.GetCurrentValueAsync(transaction, "Test", CancellationToken.None));
        }
    }
}
