/*
 * Tests the Azure Blob screenshot storage end to end through a running server. StartAsync
 * configures the server for AzureBlob, subscribes _changes to the storage's change stream and then
 * starts observing. Tests save files through ScreenshotStore and check listing, reading and
 * deletion at the user, device, day and file levels. Every test writes under a random user id, so
 * data left in the shared container by other runs stays out of the per-user listings. Build
 * registers the services without a server, to check how the storage is chosen from settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Server.Hosting;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Screenshots.Storage;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Observer;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Store;
using Shared.ScreenshotStorage.AzureBlob.Blob.Container;
using ManicTimeServer.Tests.Web;
using Xunit;

namespace ManicTimeServer.Tests.Screenshots
{
    /// <summary>
    /// Against Azurite: the connection string comes from SCREENSHOTS_STORAGE_CONNECTION_STRING, else
    /// the emulator's default account on 127.0.0.1:10000.
    /// </summary>
    public class AzureBlobScreenshotStorageTests : IDisposable
    {
        private static readonly CancellationToken None = CancellationToken.None;
        /// <summary>
        /// Matches the 2020-01-31 day directory used in the saved paths.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2020, 1, 31);
        /// <summary>
        /// A fresh random id for each test instance keeps each test's blobs under its own top-level
        /// directory.
        /// </summary>
        private readonly int _user = Random.Shared.Next(1000, int.MaxValue);
        /// <summary>
        /// Every change event the storage emits is appended here in arrival order.
        /// </summary>
        private readonly List<ScreenshotStorageEntityChanged> _changes = new List<ScreenshotStorageEntityChanged>();

        /// <summary>
        /// Registers the server's services with the given settings as the only source and builds
        /// the container, without starting anything.
        /// </summary>
        private static IContainer Build(DynamicSettings settings)
        {
            var appSettings = new GlobalAppSettings();
            appSettings.AddSource(new MemorySettingsSource(settings));
            var builder = new ContainerBuilder();
            ServerServices.Register(builder, appSettings);
            return builder.Build();
        }

        /// <summary>
        /// Set by StartAsync and disposed in Dispose; it stays null in tests that never start a
        /// server.
        /// </summary>
        private RunningServer _server;

        /// <summary>
        /// The server, started as the program starts it, has the storage's container created.
        /// </summary>
        private Task<(IScreenshotStorageProvider, ScreenshotStore)> StartAsync()
        {
            // Falls back to Azurite's development account when the environment variable is not
            // set.
            _server = new RunningServer(s => s.Update("screenshots.storage", "AzureBlob").Update("screenshots.storageConnectionString",
                Environment.GetEnvironmentVariable("SCREENSHOTS_STORAGE_CONNECTION_STRING") ?? "UseDevelopmentStorage=true"));
            var storage = _server.Resolve<IScreenshotStorageProvider>();
            // The subscription is made before observing starts, so events from the first save
            // onward land in _changes.
            storage.ObserveScreenshotStorageEntityChanges().Subscribe(_changes.Add);
            storage.StartObservingScreenshotStorageEntityChanges(null);
            // Nothing here awaits; the task only fits the async call sites.
            return Task.FromResult((storage, _server.Resolve<ScreenshotStore>()));
        }

        public void Dispose() => _server?.Dispose();

        /// <summary>
        /// Prefixes the path with this test's user id and stores size zero bytes, 3 by default, so
        /// sizes can be checked.
        /// </summary>
        private Task SaveAsync(ScreenshotStore store, string path, int size = 3)
        {
            return store.SaveScreenshotAsync($"{_user}/{path}", new MemoryStream(new byte[size]), None);
        }

        [Fact]
        public async Task SavedScreenshotsAreListedReadAndDeletedWithTheirChangesObserved()
        {
            var (storage, store) = await StartAsync();
            await SaveAsync(store, "PC/2020-01-31/a.jpg");
            await SaveAsync(store, "PC/2020-02-01/b.jpg");
            await SaveAsync(store, "Laptop/2020-01-31/c.jpg");
            // Saved at user level, outside the device/day layout.
            await SaveAsync(store, "notes.txt");

            // Contains rather than Equal, because the container holds other users' directories
            // too.
            Assert.Contains($"/{_user}", await storage.GetUserLevelDirectoriesAsync(None));
            // Paths come back rooted with a leading slash and in name order.
            Assert.Equal(new[] { $"/{_user}/Laptop", $"/{_user}/PC" }, await storage.GetDeviceLevelDirectoriesAsync(_user, None));
            Assert.Equal(new[] { $"/{_user}/PC/2020-01-31", $"/{_user}/PC/2020-02-01" }, await storage.GetCaptureLevelDirectoriesAsync(_user, "PC", None));
            var file = Assert.Single(await storage.GetScreenshotLevelFilesAsync(_user, "PC", Day, None));
            Assert.Equal(($"/{_user}/PC/2020-01-31/a.jpg", 3L), (file.Path, file.Size));
            Assert.Equal(3, (await storage.GetScreenshotAsync(file.Path, None)).Size);
            // A missing file gives null rather than an exception.
            Assert.Null(await storage.GetScreenshotAsync($"{_user}/PC/2020-01-31/absent.jpg", None));
            using (var download = await storage.OpenDownloadScreenshotStreamAsync(file.Path, None))
                Assert.Equal(3, await download.ReadAsync(new byte[10], 0, 10));

            Assert.Equal(file.Path, (await storage.DeleteScreenshotAsync(file.Path, None)).Path);
            // Deleting again returns null, because nothing is left to delete.
            Assert.Null(await storage.DeleteScreenshotAsync(file.Path, None));
            Assert.Empty(await storage.GetScreenshotLevelFilesAsync(_user, "PC", Day, None));

            // notes.txt is not in the layout, so it is stored but not announced.
            Assert.Equal(new[] { "Created PC 01-31 a.jpg", "Created PC 02-01 b.jpg", "Created Laptop 01-31 c.jpg", "Deleted PC 01-31 a.jpg" },
                _changes.Select(c => c.NewEntity ?? c.OldEntity).Zip(_changes, (e, c) =>
                    $"{c.Change.ToString().Replace("Screenshot", "")} {e.EnvironmentId} {e.Date:MM-dd} {Path.GetFileName(e.File.Path)}"));
            Assert.All(_changes, c => Assert.Equal(_user, (c.NewEntity ?? c.OldEntity).UserId));
        }

        [Fact]
        public async Task DaysDevicesAndUsersAreDeletedWithEverythingUnderThemOnly()
        {
            var (storage, store) = await StartAsync();
            await SaveAsync(store, "PC/2020-01-31/a.jpg");
            await SaveAsync(store, "PC/2020-02-01/b.jpg");
            await SaveAsync(store, "PC2/2020-01-31/c.jpg");
            // Observation stops before any deletion, so only the three creations are counted at
            // the end.
            storage.StopObservingScreenshotStorageEntityChanges();

            // With the flag true the call returns false and the day's file stays, as the next line
            // checks; with false it deletes the day.
            Assert.False(await storage.DeleteCaptureLevelDirectoryAsync(_user, "PC", Day, true, None));
            Assert.Single(await storage.GetScreenshotLevelFilesAsync(_user, "PC", Day, None));
            Assert.True(await storage.DeleteCaptureLevelDirectoryAsync(_user, "PC", Day, false, None));
            Assert.Equal(new[] { $"/{_user}/PC/2020-02-01" }, await storage.GetCaptureLevelDirectoriesAsync(_user, "PC", None));

            // Deleting device PC removes its remaining 2020-02-01 day but not PC2, even though
            // "PC" is a prefix of that name.
            Assert.True(await storage.DeleteDeviceLevelDirectoryAsync(_user, "PC", None));
            Assert.Equal(new[] { $"/{_user}/PC2" }, await storage.GetDeviceLevelDirectoriesAsync(_user, None));
            Assert.True(await storage.DeleteUserLevelDirectoryAsync(_user, None));
            Assert.DoesNotContain($"/{_user}", await storage.GetUserLevelDirectoriesAsync(None));
            Assert.Equal(3, _changes.Count);
        }

        [Fact]
        public void PathsMapToRootedBlobNamesAndTheStorageIsChosenByName()
        {
            // A leading slash is added when missing, an existing one or a trailing slash is kept,
            // and an empty path maps to the root.
            Assert.Equal("/1/PC/2020-01-31/a.jpg", AzureBlobScreenshotDirectoryMapperHelper.GetMappedVirtualPath("1/PC/2020-01-31/a.jpg"));
            Assert.Equal("/1/PC/", AzureBlobScreenshotDirectoryMapperHelper.GetMappedVirtualPath("/1/PC/"));
            Assert.Equal("/", AzureBlobScreenshotDirectoryMapperHelper.GetMappedVirtualPath(""));

            // Without a storage setting, no screenshot storage provider is registered.
            Assert.False(Build(new DynamicSettings()).IsRegistered<IScreenshotStorageProvider>());
            // An unknown storage name fails while the container is built.
            Assert.Throws<InvalidOperationException>(() => Build(new DynamicSettings().Update("screenshots.storage", "Elsewhere")));
        }
    }
}
