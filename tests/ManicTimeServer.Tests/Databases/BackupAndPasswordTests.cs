/*
 * Checks two database services end to end against a running TestServer. The first test seeds a
 * user and a timeline, then makes backup copies of the core database under different passwords. It
 * opens each copy directly with SQLite to read the stored JSON, and checks the overwrite and
 * cancellation cases. The second test encrypts, re-keys and decrypts one data directory across
 * several server restarts, checking that the user survives each step. It also checks that the old
 * password no longer lets the server start.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Shared.Storage.DatabaseBackup;
using Shared.Storage.DatabaseEncryption;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Users;
using Xunit;

namespace ManicTimeServer.Tests.Databases
{
    public class BackupAndPasswordTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        [Theory]
        [InlineData(null)]
        [InlineData("secret")]
        public async Task ABackupIsACopyOfTheCoreDatabaseWithTheGivenPasswordOrNone(string password)
        {
            // The theory runs once with an unencrypted core database (null) and once with one
            // keyed by "secret".
            using var server = new TestServer(s => s.Update("databases.Core.SQLite.password", password));
            Assert.True(server.Start());
            await server.Resolve<IUserDatabase>().SaveUserAsync(new ServerUser { Username = "ann" }, None);
            await server.Resolve<ITimelineService>().AddChangesAsync(new Timeline { TimelineKey = "t-ann", PublishKey = "p", Name = "t", Schema = ChangeLogSchemas.Tag, OwnerId = 1 }, new Change[0], null, null, false, None);
            var backups = server.Resolve<IDatabaseBackupService>();
            string Backup(string name) => Path.Combine(server.DataDir, name);

            // The three backups cover the server's own password, no password and a different
            // password, all sharing one temporary path. With a null password, the first two files
            // come out alike.
            await backups.BackupAsync(Backup("same.db"), Backup("backup.tmp"), false, password, None);
            await backups.BackupAsync(Backup("plain.db"), Backup("backup.tmp"), false, null, None);
            await backups.BackupAsync(Backup("other.db"), Backup("backup.tmp"), false, "other", None);

            Assert.Contains("ann", ReadDocuments(Backup("same.db"), password));
            Assert.Contains("ann", ReadDocuments(Backup("plain.db"), null));
            var other = ReadDocuments(Backup("other.db"), "other");
            Assert.Contains("\"ann\"", other);
            Assert.Contains("\"t-ann\"", other);
            // The wrong-key check only applies when the source is encrypted. With no password,
            // "same.db" is a plain file.
            if (password != null)
                Assert.Equal(26, Assert.Throws<SqliteException>(() => ReadDocuments(Backup("same.db"), "wrong")).SqliteErrorCode);
            // plain.db already exists and the overwrite flag is false, so the backup must refuse
            // with IOException.
            await Assert.ThrowsAsync<IOException>(() => backups.BackupAsync(Backup("plain.db"), Backup("backup.tmp"), false, null, None));
            await server.Resolve<IUserDatabase>().SaveUserAsync(new ServerUser { Username = "bob" }, None);
            await backups.BackupAsync(Backup("plain.db"), Backup("backup.tmp"), true, null, None);
            Assert.Contains("bob", ReadDocuments(Backup("plain.db"), null));
            // A backup that does not complete leaves the old one in place.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => backups.BackupAsync(Backup("plain.db"), Backup("backup.tmp"), true, null, new CancellationToken(true)));
            // The canceled attempt used the same temporary path, and "bob" is still found, so the
            // earlier backup was not replaced.
            Assert.Contains("bob", ReadDocuments(Backup("plain.db"), null));
        }

        [Fact]
        public async Task APasswordIsSetChangedAndRemovedWithTheDataKept()
        {
            // A fixed data directory outlives each server instance, so the encrypted file written
            // by one run is the one the next run opens.
            var dataDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mts-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                using (var server = Start(dataDir, null))
                {
                    await server.Resolve<IUserDatabase>().SaveUserAsync(new ServerUser { Username = "ann" }, None);
                    // A leftover from an earlier attempt makes way for the next free name.
                    File.WriteAllText(Path.Combine(dataDir, "Temp", "ManicTimeCore.db.pwdtemp"), "");
                    // The two true flags are passed alike on every encryption call here. The stray
                    // empty ".pwdtemp" file written just before must not stop the encryption.
                    await server.Resolve<IDatabaseEncryptionService>().EncryptAsync("first", true, true, None);
                }

                using (var server = Start(dataDir, "first"))
                {
                    Assert.Equal("ann", (await server.Resolve<IUserDatabase>().GetUsersAsync(None)).Single().Username);
                    var encryption = server.Resolve<IDatabaseEncryptionService>();
                    Assert.True(await encryption.CheckPasswordAsync("first", None));
                    Assert.False(await encryption.CheckPasswordAsync("wrong", None));
                    await encryption.EncryptAsync("second", true, true, None);
                }

                // After the change to "second", the old password must make Start return false.
                // Start asserts this through its starts argument.
                using (var server = Start(dataDir, "first", false))
                {
                }

                // A null password removes encryption, so the run that follows opens the data with
                // no password.
                using (var server = Start(dataDir, "second"))
                    await server.Resolve<IDatabaseEncryptionService>().EncryptAsync(null, true, true, None);

                using (var server = Start(dataDir, null))
                    Assert.Equal("ann", (await server.Resolve<IUserDatabase>().GetUsersAsync(None)).Single().Username);
            }
            finally
            {
                Directory.Delete(dataDir, true);
            }
        }

        /// <summary>
        /// The Core and Reports databases get the same password, so both follow each encryption
        /// change. Start asserts the expected outcome before returning the server.
        /// </summary>
        private static TestServer Start(string dataDir, string password, bool starts = true)
        {
            var server = new TestServer(s => s.Update("dataDir", dataDir).Update("databases.Core.SQLite.password", password).Update("databases.Reports.SQLite.password", password));
            Assert.Equal(starts, server.Start());
            return server;
        }

        private static string ReadDocuments(string path, string password)
        {
            // Read-only mode with pooling off means the backup file is only read and is not held
            // open after the using block ends.
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false, Mode = SqliteOpenMode.ReadOnly }.ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            // The key must be set on the connection before the first read of an encrypted file. A
            // plain file skips this step.
            if (password != null)
            {
                command.CommandText = $"PRAGMA key = '{password}'";
                command.ExecuteNonQuery();
            }
            // All Data values of the Document table come back joined into one string, so Contains
            // finds a value in any document.
            command.CommandText = "select group_concat(Data) from Document";
            return command.ExecuteScalar() as string;
        }
    }
}
