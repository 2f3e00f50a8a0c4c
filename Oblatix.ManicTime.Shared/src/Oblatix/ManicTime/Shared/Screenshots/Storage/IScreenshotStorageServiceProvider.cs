using Autofac;

namespace Oblatix.ManicTime.Shared.Screenshots.Storage
{
    /// <summary>
    /// A screenshot storage part; the host picks it by its ScreenshotStorageServiceProvider name.
    /// </summary>
    public interface IScreenshotStorageServiceProvider
    {
        void RegisterServices(ContainerBuilder builder);
    }
}
