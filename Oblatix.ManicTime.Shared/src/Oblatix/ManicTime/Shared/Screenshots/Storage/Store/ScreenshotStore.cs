using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Store
{
    /// <summary>
    /// Saves screenshots into the storage and announces each one once its stream is committed.
    /// The storage is taken lazily, as it observes this store's announcements itself.
    /// </summary>
    public class ScreenshotStore
    {
        private readonly Lazy<IScreenshotStorageProvider> _storageProvider;
        private readonly IObserver<ScreenshotStreamCommitedEvent> _commitedObserver;

        public ScreenshotStore(Lazy<IScreenshotStorageProvider> storageProvider, IObserver<ScreenshotStreamCommitedEvent> commitedObserver)
        {
            _storageProvider = storageProvider;
            _commitedObserver = commitedObserver;
        }

        /// <summary>
        /// Writes the content to the file path; disposing the save stream commits it. Returns the
        /// stored file as the storage lists it.
        /// </summary>
        public async Task<ScreenshotPathWithSize> SaveScreenshotAsync(string filePath, Stream content, CancellationToken cancellationToken)
        {
            using (var stream = await _storageProvider.Value.OpenSaveScreenshotStreamAsync(filePath, cancellationToken).ConfigureAwait(false))
            {
                await content.CopyToAsync(stream, cancellationToken).ConfigureAwait(false);
            }

            var screenshot = await _storageProvider.Value.GetScreenshotAsync(filePath, cancellationToken).ConfigureAwait(false);
            if (screenshot != null)
            {
                _commitedObserver.OnNext(new ScreenshotStreamCommitedEvent(screenshot));
            }

            return screenshot;
        }
    }
}
