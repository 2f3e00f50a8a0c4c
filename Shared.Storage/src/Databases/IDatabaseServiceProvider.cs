using Autofac;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// Registers the services of one database type; found by its DatabaseServiceProvider
    /// attribute.
    /// </summary>
    public interface IDatabaseServiceProvider
    {
        void RegisterServices(ContainerBuilder builder);
    }
}
