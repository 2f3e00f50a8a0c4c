/*
 * Maps between blob names and local-style paths by resolving each against a bare file URI base.
 * Directory prefixes lose their trailing delimiter before mapping. Local paths come out through
 * LocalPath, while virtual blob paths are taken from AbsolutePath, the escaped form.
 */
namespace Shared.ScreenshotStorage.AzureBlob.Blob.Container
{
	using System;
	using Oblatix.ManicTime.Shared.Helpers;
	using Microsoft.WindowsAzure.Storage.Blob;

	public static class AzureBlobScreenshotDirectoryMapperHelper
	{
		public static string GetLocalDirectory(this CloudBlobDirectory cloudBlobDirectory)
		{
			var mappedDirectory = cloudBlobDirectory.Prefix.RemoveEnd(cloudBlobDirectory.ServiceClient.DefaultDelimiter);

			return GetFileUri(mappedDirectory).LocalPath;
		}

		public static string GetLocalPath(this CloudBlockBlob cloudBlockBlob)
		{
			return GetFileUri(cloudBlockBlob.Name).LocalPath;
		}

		public static CloudBlobDirectory GetMappedVirtualDirectory(this ScreenshotCloudBlobContainer cloudBlobContainer, string localDirectory)
		{
			return cloudBlobContainer.BlobContainer.GetDirectoryReference(GetMappedVirtualPath(localDirectory));
		}

		public static string GetMappedVirtualPath(string localPath)
		{
			return GetFileUri(localPath).AbsolutePath;
		}

		private static Uri GetFileUri(string path)
		{
			return new Uri(new Uri($"{Uri.UriSchemeFile}{Uri.SchemeDelimiter}"), path);
		}
	}
}
