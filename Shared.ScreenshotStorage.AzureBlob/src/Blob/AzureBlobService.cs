/*
 * Maps local screenshot paths to blob names and runs listing, lookup, deletion, upload and
 * download against one shared container. Each public method first maps its path through the mapper
 * helper, then uses the container's BlobContainer, so it needs the storage environment to be
 * established first. Listings go through the segmented ListBlobsAsync loop and are filtered by
 * type: block blobs become path-with-size records and directory entries become local directory
 * names. Successful deletes are pushed to the observer so subscribers see removals.
 */
namespace Shared.ScreenshotStorage.AzureBlob.Blob
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Threading;
	using System.Threading.Tasks;
	using Container;
	using Oblatix.ManicTime.Shared.Screenshots.Storage;
	using Oblatix.ManicTime.Shared.Screenshots.Storage.Observer;
	using Microsoft.WindowsAzure.Storage;
	using Microsoft.WindowsAzure.Storage.Blob;

	public class AzureBlobService
	{
		private readonly AzureBlobStorageObserver _azureBlobStorageObserver;
		private readonly ScreenshotCloudBlobContainer _screenshotCloudBlobContainer;

		public AzureBlobService(AzureBlobStorageObserver azureBlobStorageObserver, ScreenshotCloudBlobContainer screenshotCloudBlobContainer)
		{
			_azureBlobStorageObserver = azureBlobStorageObserver;
			_screenshotCloudBlobContainer = screenshotCloudBlobContainer;
		}

		/// <summary>
		/// With includeSubdirs false, the listing returns directory entries alongside blobs, and
		/// OfType keeps only the block blobs.
		/// </summary>
		public async Task<ScreenshotPathWithSize[]> GetVirtualDirectoryBlobsAsync(string directoryPath, CancellationToken cancellationToken, bool includeSubdirs = false)
		{
			var virtualDirectory = _screenshotCloudBlobContainer.GetMappedVirtualDirectory(directoryPath);

			var blobItems = await ListBlobsAsync<CloudBlockBlob>(virtualDirectory, includeSubdirs, cancellationToken).ConfigureAwait(false);

			// Each blob name is mapped back to a local path and paired with the length that the
			// listing itself reported.
			return blobItems.Select(b => new ScreenshotPathWithSize(b.GetLocalPath(), b.Properties.Length)).ToArray();
		}

		public async Task<string[]> GetVirtualDirectorySubDirectoriesAsync(string directoryPath, CancellationToken cancellationToken)
		{
			var virtualDirectory = _screenshotCloudBlobContainer.GetMappedVirtualDirectory(directoryPath);

			// Directory entries only appear in a delimited listing, so this must stay
			// non-recursive; a flat listing would return blobs only, and the result would be
			// empty.
			var blobItems = await ListBlobsAsync<CloudBlobDirectory>(virtualDirectory, false, cancellationToken).ConfigureAwait(false);

			return blobItems.Select(b => b.GetLocalDirectory()).ToArray();
		}

		/// <summary>
		/// Checks existence first, then fetches the server reference so Properties.Length is filled
		/// in; a plain reference would carry no size.
		/// </summary>
		public async Task<ScreenshotPathWithSize> GetExistingBlobReferenceFromServerOrDefaultAsync(string filePath, CancellationToken cancellationToken)
		{
			var virtualPath = AzureBlobScreenshotDirectoryMapperHelper.GetMappedVirtualPath(filePath);

			if (!await _screenshotCloudBlobContainer.BlobContainer.GetBlockBlobReference(virtualPath).ExistsAsync(null, null, cancellationToken).ConfigureAwait(false))
			{
				return null;
			}

			// The blob can vanish between the existence check and this fetch, so a not-found error
			// here also counts as absent.
			try
			{
				var blob = (CloudBlockBlob) await _screenshotCloudBlobContainer.BlobContainer.GetBlobReferenceFromServerAsync(virtualPath, null, null, null, cancellationToken).ConfigureAwait(false);

				return new ScreenshotPathWithSize(blob.GetLocalPath(), blob.Properties.Length);
			}
			catch (StorageException e) when (e.RequestInformation?.HttpStatusCode == (int) HttpStatusCode.NotFound)
			{
				// blob doesn't exist
				return null;
			}
		}

		public async Task<bool> DeleteIfExistsAsync(ScreenshotPathWithSize filePathWithSize, CancellationToken cancellationToken)
		{
			var virtualPath = AzureBlobScreenshotDirectoryMapperHelper.GetMappedVirtualPath(filePathWithSize.Path);

			// The event is pushed only when the delete actually removed a blob, and Push returns
			// true, so the result still reflects the delete alone.
			return await _screenshotCloudBlobContainer.BlobContainer.GetBlockBlobReference(virtualPath).DeleteIfExistsAsync(DeleteSnapshotsOption.None, null, null, null, cancellationToken).ConfigureAwait(false) && _azureBlobStorageObserver.Push(ScreenshotStorageEntityChange.ScreenshotDeleted, filePathWithSize);
		}

		public async Task<Stream> OpenScreenshotBlobStreamAsync(string filePath, CancellationToken cancellationToken)
		{
			var virtualPath = AzureBlobScreenshotDirectoryMapperHelper.GetMappedVirtualPath(filePath);

			// The returned stream uploads as it is written, and the blob content is committed only
			// when the caller closes the stream.
			return await _screenshotCloudBlobContainer.BlobContainer.GetBlockBlobReference(virtualPath).OpenWriteAsync(null, null, null, cancellationToken).ConfigureAwait(false);
		}

		public Task<Stream> DownloadScreenshotBlobAsync(string filePath, CancellationToken cancellationToken)
		{
			var virtualPath = AzureBlobScreenshotDirectoryMapperHelper.GetMappedVirtualPath(filePath);

			// Unlike the lookup above, there is no existence check here, so a missing blob
			// surfaces as a storage error rather than as null.
			return _screenshotCloudBlobContainer.BlobContainer.GetBlockBlobReference(virtualPath).OpenReadAsync(null, null, null, cancellationToken);
		}

		/// <summary>
		/// Storage returns listings in segments; keep requesting until the continuation token is
		/// null to gather every entry.
		/// </summary>
		private async Task<T[]> ListBlobsAsync<T>(CloudBlobDirectory cloudBlobDirectory, bool includeSubdirs, CancellationToken cancellationToken) where T : IListBlobItem
		{
			var results = new List<T>();

			// A null token asks for the first segment, and the do-while always sends at least one
			// request, so an empty prefix yields an empty array.
			BlobContinuationToken continuationToken = null;
			do
			{
				var response = await cloudBlobDirectory.ListBlobsSegmentedAsync(includeSubdirs, BlobListingDetails.None, null, continuationToken, null, null, cancellationToken).ConfigureAwait(false);
				continuationToken = response.ContinuationToken;
				// Filtering each segment by T lets one loop serve both blob listings and directory
				// listings.
				results.AddRange(response.Results.OfType<T>());
			} while (continuationToken != null);

			return results.ToArray();
		}
	}
}
