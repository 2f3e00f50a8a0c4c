/*
 * Parses the connection string into a storage account and returns a reference to the one
 * fixed-name container; this builds only a reference, and InitializeContainerAsync handles
 * creation.
 */
namespace Shared.ScreenshotStorage.AzureBlob.Blob.Container
{
	using Microsoft.WindowsAzure.Storage;
	using Microsoft.WindowsAzure.Storage.Blob;

	public static class ScreenshotCloudBlobContainerHelper
	{
		const string ScreenshotBlobContainerName = "screenshotscontainer";

		public static CloudBlobContainer BuildScreenshotCloudBlobContainer(string connectionString)
		{
			return CloudStorageAccount.Parse(connectionString)
				.CreateCloudBlobClient()
				.GetContainerReference(ScreenshotBlobContainerName);
		}
	}
}
