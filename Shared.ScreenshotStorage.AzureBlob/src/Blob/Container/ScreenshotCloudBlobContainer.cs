/*
 * Holds the shared screenshot container, which is null until InitializeAsync builds it from the
 * connection string and creates it in storage.
 */
namespace Shared.ScreenshotStorage.AzureBlob.Blob.Container
{
	using System;
	using System.Threading;
	using System.Threading.Tasks;
	using Oblatix.ManicTime.Shared;
	using Oblatix.ManicTime.Shared.Screenshots;
	using Microsoft.WindowsAzure.Storage.Blob;

	public class ScreenshotCloudBlobContainer
	{
		private readonly GlobalAppSettings _globalAppSettings;
		public CloudBlobContainer BlobContainer;

		public ScreenshotCloudBlobContainer(GlobalAppSettings globalAppSettings)
		{
			_globalAppSettings = globalAppSettings;
		}

		public Task InitializeAsync(CancellationToken cancellationToken)
		{
			var connectionString = GetConnectionString();
			BlobContainer = ScreenshotCloudBlobContainerHelper.BuildScreenshotCloudBlobContainer(connectionString);

			return BlobContainer.InitializeContainerAsync(cancellationToken);
		}

		public Task DeleteAsync(CancellationToken cancellationToken)
		{
			// Deletion works before initialization too: without a stored reference it builds a
			// fresh one and leaves BlobContainer unset.
			var blobContainer = BlobContainer ?? ScreenshotCloudBlobContainerHelper.BuildScreenshotCloudBlobContainer(GetConnectionString());

			return blobContainer.DeleteIfExistsAsync(null, null, null, cancellationToken);
		}

		private string GetConnectionString()
		{
			// A fresh settings snapshot is read on each call; a null connection string raises
			// ArgumentException before any storage call.
			var screenshotConnectionString = _globalAppSettings.GetSnapshot().GetScreenshotStorageConnectionString();
			if (screenshotConnectionString == null)
			{
				throw new ArgumentException("Connection string is required.");
			}

			return screenshotConnectionString;
		}
	}
}
