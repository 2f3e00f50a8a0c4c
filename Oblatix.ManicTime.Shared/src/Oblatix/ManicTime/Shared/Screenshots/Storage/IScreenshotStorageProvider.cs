/*
 * Declares what a screenshot storage backend offers over the user, device and capture-day folder
 * levels: listing each level, reading, saving and deleting single files, deleting whole folders,
 * and a feed of changes. The level methods take the same user, environment and date values that
 * ScreenshotDirectoryBuilder turns into folder paths, while the file methods take paths inside
 * that layout.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Screenshots.Storage.Observer;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage
{
    /// <summary>
    /// Screenshots kept as files in user, device and capture-day folders (see ScreenshotDirectoryBuilder).
    /// </summary>
    public interface IScreenshotStorageProvider
    {
        Task<ScreenshotPathWithSize[]> GetScreenshotLevelFilesAsync(int? userId, string environmentId, DateTime date, CancellationToken cancellationToken);
        Task<string[]> GetCaptureLevelDirectoriesAsync(int? userId, string environmentId, CancellationToken cancellationToken);
        Task<string[]> GetDeviceLevelDirectoriesAsync(int userId, CancellationToken cancellationToken);
        Task<string[]> GetUserLevelDirectoriesAsync(CancellationToken cancellationToken);
        Task<ScreenshotPathWithSize> GetScreenshotAsync(string filePath, CancellationToken cancellationToken);
        /// <summary>
        /// Both stream methods hand the caller a stream to dispose. ScreenshotStore disposes the
        /// save stream to commit the file before it reads the file back through GetScreenshotAsync.
        /// </summary>
        Task<Stream> OpenDownloadScreenshotStreamAsync(string filePath, CancellationToken cancellationToken);
        Task<Stream> OpenSaveScreenshotStreamAsync(string filePath, CancellationToken cancellationToken);
        Task<bool> DeleteCaptureLevelDirectoryAsync(int? userId, string environmentId, DateTime date, bool assumeEmpty, CancellationToken cancellationToken);
        Task<bool> DeleteDeviceLevelDirectoryAsync(int? userId, string environmentId, CancellationToken cancellationToken);
        Task<bool> DeleteUserLevelDirectoryAsync(int? userId, CancellationToken cancellationToken);
        Task<ScreenshotPathWithSize> DeleteScreenshotAsync(string filePath, CancellationToken cancellationToken);
        Task EstablishStorageEnvironmentAsync(CancellationToken cancellationToken);
        IObservable<ScreenshotStorageEntityChanged> ObserveScreenshotStorageEntityChanges();
        void StartObservingScreenshotStorageEntityChanges(string directory);
        void StopObservingScreenshotStorageEntityChanges();
    }
}
