using Autofac;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Hosting
{
    /// <summary>
    /// The one place that registers the program's services from its settings. Startup calls it
    /// for the web host; tests call it to build the same container.
    /// </summary>
    public static class ServerServices
    {
        public static void Register(ContainerBuilder builder, GlobalAppSettings appSettings)
        {
            builder.RegisterInstance(appSettings);
            builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        }
    }
}
