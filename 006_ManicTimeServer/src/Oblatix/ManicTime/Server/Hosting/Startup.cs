using Autofac;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Hosting
{
    /// <summary>
    /// The web application: MVC on ASP.NET Core, with Autofac holding the program's services.
    /// </summary>
    public class Startup
    {
        public GlobalAppSettings AppSettings { get; set; }

        public virtual void ConfigureServices(IServiceCollection services)
        {
            services.AddControllersWithViews();
        }

        public virtual void ConfigureContainer(ContainerBuilder builder)
        {
            ServerServices.Register(builder, AppSettings);
        }

        public virtual void Configure(IApplicationBuilder app)
        {
            app.UseRouting();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }
    }
}
