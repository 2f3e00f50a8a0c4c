/*
 * Serves the screenshot storage contract from Azure Blob storage, where user, device and capture
 * directories are only name prefixes. Each listing or deletion first asks the directory builder
 * for the prefix of the requested level, then hands it to the blob service. A directory deletion
 * lists every blob under the prefix and deletes them one at a time. Container setup is delegated
 * to the shared container object. Change notifications come from the blob storage observer, whose
 * subject emits nothing until it is started.
 */
namespace Shared.ScreenshotStorage.AzureBlob
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Blob;
	using Blob.Container;
	using Oblatix.ManicTime.Shared.Screenshots.Storage;
	using Oblatix.ManicTime.Shared.Screenshots.Storage.Observer;

	public class AzureBlobScreenshotStorageProvider : IScreenshotStorageProvider
	{
		private readonly ScreenshotDirectoryBuilder _screenshotDirectoryBuilder;
		private readonly AzureBlobService _manicTimeScreenshotDirectoryService;
		private readonly AzureBlobStorageObserver _azureBlobStorageObserver;
		private readonly ScreenshotCloudBlobContainer _screenshotCloudBlobContainer;

		public AzureBlobScreenshotStorageProvider(
			ScreenshotDirectoryBuilder screenshotDirectoryBuilder,
			AzureBlobService manicTimeScreenshotDirectoryService,
			AzureBlobStorageObserver azureBlobStorageObserver,
			ScreenshotCloudBlobContainer screenshotCloudBlobContainer)
		{
			_screenshotDirectoryBuilder = screenshotDirectoryBuilder;
			_manicTimeScreenshotDirectoryService = manicTimeScreenshotDirectoryService;
			_azureBlobStorageObserver = azureBlobStorageObserver;
			_screenshotCloudBlobContainer = screenshotCloudBlobContainer;
		}

		public Task<ScreenshotPathWithSize[]> GetScreenshotLevelFilesAsync(int? userId, string environmentId, DateTime date, CancellationToken cancellationToken)
		{
			// The capture level reads the built directory's Path while the device level below
			// reads its Directory, so the two levels take different members of what the builder
			// returns.
			var directoryPath = _screenshotDirectoryBuilder.BuildCaptureLevelDirectory(userId, environmentId, date).Path;

			return _manicTimeScreenshotDirectoryService.GetVirtualDirectoryBlobsAsync(directoryPath, cancellationToken);
		}

		public Task<string[]> GetCaptureLevelDirectoriesAsync(int? userId, string environmentId, CancellationToken cancellationToken)
		{
			var directoryPath = _screenshotDirectoryBuilder.BuildDeviceLevelDirectory(userId, environmentId).Directory;

			return _manicTimeScreenshotDirectoryService.GetVirtualDirectorySubDirectoriesAsync(directoryPath, cancellationToken);
		}

		public Task<string[]> GetDeviceLevelDirectoriesAsync(int userId, CancellationToken cancellationToken)
		{
			var directoryPath = _screenshotDirectoryBuilder.BuildUserLevelDirectory(userId);

			return _manicTimeScreenshotDirectoryService.GetVirtualDirectorySubDirectoriesAsync(directoryPath, cancellationToken);
		}

		public Task<string[]> GetUserLevelDirectoriesAsync(CancellationToken cancellationToken)
		{
			var directoryPath = _screenshotDirectoryBuilder.BuildRootDirectory();

			return _manicTimeScreenshotDirectoryService.GetVirtualDirectorySubDirectoriesAsync(directoryPath, cancellationToken);
		}

		public Task<ScreenshotPathWithSize> GetScreenshotAsync(string filePath, CancellationToken cancellationToken)
		{
			return _manicTimeScreenshotDirectoryService.GetExistingBlobReferenceFromServerOrDefaultAsync(filePath, cancellationToken);
		}

		public Task<Stream> OpenDownloadScreenshotStreamAsync(string filePath, CancellationToken cancellationToken)
		{
			return _manicTimeScreenshotDirectoryService.DownloadScreenshotBlobAsync(filePath, cancellationToken);
		}

		public Task<Stream> OpenSaveScreenshotStreamAsync(string filePath, CancellationToken cancellationToken)
		{
			return _manicTimeScreenshotDirectoryService.OpenScreenshotBlobStreamAsync(filePath, cancellationToken);
		}

		public Task<bool> DeleteCaptureLevelDirectoryAsync(int? userId, string environmentId, DateTime date, bool assumeEmpty, CancellationToken cancellationToken)
		{
			// no capture directories with AzureBlob: all files stored in flat structure,
			// and no performance gain from checking parent file counts before deleting files.
			if (assumeEmpty)
			{
				// With assumeEmpty set, the call returns false and touches no storage at all; only
				// with it cleared is the prefix listed and emptied.
				return Task.FromResult(false);
			}

			var directoryPath = _screenshotDirectoryBuilder.BuildCaptureLevelDirectory(userId, environmentId, date).Path;

			return DeleteVirtualDirectoryContentsAsync(directoryPath, cancellationToken);
		}

		public Task<bool> DeleteDeviceLevelDirectoryAsync(int? userId, string environmentId, CancellationToken cancellationToken)
		{
			// no device directories with AzureBlob: all files stored in flat structure,
			// and no performance gain from checking parent file counts before deleting files.

			var directoryPath = _screenshotDirectoryBuilder.BuildDeviceLevelDirectory(userId, environmentId).Directory;

			return DeleteVirtualDirectoryContentsAsync(directoryPath, cancellationToken);
		}

		public Task<bool> DeleteUserLevelDirectoryAsync(int? userId, CancellationToken cancellationToken)
		{
			// no user directories with AzureBlob: all files stored in flat structure,
			// and no performance gain from checking parent file counts before deleting files.

			var directoryPath = _screenshotDirectoryBuilder.BuildUserLevelDirectory(userId);

			return DeleteVirtualDirectoryContentsAsync(directoryPath, cancellationToken);
		}

		/// <summary>
		/// Looks the blob up first so the caller gets back its path and size. A missing blob, or a
		/// delete call that reports false, yields null instead, so null means this call removed
		/// nothing.
		/// </summary>
		public async Task<ScreenshotPathWithSize> DeleteScreenshotAsync(string filePath, CancellationToken cancellationToken)
		{
			var serverScreenshot = await _manicTimeScreenshotDirectoryService.GetExistingBlobReferenceFromServerOrDefaultAsync(filePath, cancellationToken).ConfigureAwait(false);
			if (serverScreenshot == null || !await _manicTimeScreenshotDirectoryService.DeleteIfExistsAsync(serverScreenshot, cancellationToken).ConfigureAwait(false))
			{
				return null;
			}

			return serverScreenshot;
		}

		/// <summary>
		/// Builds the container reference from the configured connection string and creates the
		/// container when absent; this assigns the container object's BlobContainer, which is null
		/// before.
		/// </summary>
		public Task EstablishStorageEnvironmentAsync(CancellationToken cancellationToken)
		{
			return _screenshotCloudBlobContainer.InitializeAsync(cancellationToken);
		}

		public IObservable<ScreenshotStorageEntityChanged> ObserveScreenshotStorageEntityChanges()
		{
			return _azureBlobStorageObserver.Observe();
		}

		public void StartObservingScreenshotStorageEntityChanges(string directory)
		{
			// Start throws InvalidOperationException if the observer is already running, so a
			// second start without a stop in between fails.
			_azureBlobStorageObserver.Start();
		}

		public void StopObservingScreenshotStorageEntityChanges()
		{
			_azureBlobStorageObserver.Stop();
		}

		/// <summary>
		/// Deletes blob by blob in listing order and awaits each delete before the next. The
		/// non-short-circuit &amp;= keeps the loop going after a failure, so every listed blob is
		/// still attempted, and the result is true only when every delete returned true. For three
		/// blobs returning true, false, true, all three deletes run and the method returns false.
		/// An empty listing returns true.
		/// </summary>
		private async Task<bool> DeleteVirtualDirectoryContentsAsync(string directoryPath, CancellationToken cancellationToken)
		{
			var success = true;
			foreach (var blobItem in await _manicTimeScreenshotDirectoryService
				.GetVirtualDirectoryBlobsAsync(directoryPath, cancellationToken, true)
				.ConfigureAwait(false))
			{
				success &= await _manicTimeScreenshotDirectoryService.DeleteIfExistsAsync(blobItem, cancellationToken).ConfigureAwait(false);
			}

			return success;
		}
	}
}
