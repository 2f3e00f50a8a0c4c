/*
 * Registers the Azure Blob storage types with Autofac for the provider tagged AzureBlob, each as
 * one shared instance.
 */
namespace Shared.ScreenshotStorage.AzureBlob
{
	using Autofac;
	using Blob;
	using Blob.Container;
	using Oblatix.ManicTime.Shared.Screenshots.Storage;

	[ScreenshotStorageServiceProvider("AzureBlob")]
	public class AzureBlobScreenshotStorageServiceProvider : IScreenshotStorageServiceProvider
	{
		public void RegisterServices(ContainerBuilder builder)
		{
			// Only the provider is exposed by its interface; the rest resolve by concrete type.
			builder.RegisterType<AzureBlobScreenshotStorageProvider>().As<IScreenshotStorageProvider>().SingleInstance();
			builder.RegisterType<AzureBlobStorageObserver>().SingleInstance();
			builder.RegisterType<AzureBlobService>().SingleInstance();
			builder.RegisterType<ScreenshotCloudBlobContainer>().SingleInstance();
		}
	}
}
