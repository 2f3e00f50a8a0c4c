/*
 * Creates the container when missing with public access turned off, passing new default request
 * options and a new operation context along with the caller's cancellation token.
 */
namespace Shared.ScreenshotStorage.AzureBlob.Blob.Container
{
	using System.Threading;
	using System.Threading.Tasks;
	using Microsoft.WindowsAzure.Storage;
	using Microsoft.WindowsAzure.Storage.Blob;

	public static class CloudBlobContainerExtensions
	{
		public static Task InitializeContainerAsync(this CloudBlobContainer container, CancellationToken cancellationToken)
		{
			return container.CreateIfNotExistsAsync(BlobContainerPublicAccessType.Off, new BlobRequestOptions(), new OperationContext(), cancellationToken);
		}
	}
}
