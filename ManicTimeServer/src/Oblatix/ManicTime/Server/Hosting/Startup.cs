/*
 * Sets up the ASP.NET Core application in the order the host calls it. ConfigureServices adds MVC,
 * the HTTP context accessor and authentication; ConfigureContainer passes the Autofac builder to
 * the program's registrations; Configure builds the request pipeline. AppSettings must be set
 * before these are called, because both service methods read it.
 */
using Autofac;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Hosting
{
    /// <summary>
    /// The web application: MVC on ASP.NET Core, with Autofac holding the program's services; pages
    /// are found as /Views/{name}.cshtml, static files come from wwwroot.
    /// </summary>
    public class Startup
    {
        public GlobalAppSettings AppSettings { get; set; }

        public virtual void ConfigureServices(IServiceCollection services)
        {
            // This adds /Views/{0}.cshtml as an extra view path, so a view named Home is also
            // found at /Views/Home.cshtml.
            services.AddControllersWithViews().AddRazorOptions(o => o.ViewLocationFormats.Add("/Views/{0}.cshtml"));
            services.AddHttpContextAccessor();
            // The settings choose the default scheme, while the Basic handler is registered under
            // its own name either way.
            services.AddAuthentication(AppSettings.GetSnapshot().AuthenticationType())
                .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>(BasicAuthenticationHandler.SchemeName, null);
        }

        public virtual void ConfigureContainer(ContainerBuilder builder)
        {
            ServerServices.Register(builder, AppSettings);
        }

        public virtual void Configure(IApplicationBuilder app)
        {
            // Static files are served before authentication, so they need no sign-in. Routing must
            // come before authentication and authorization so that both see the selected endpoint.
            app.UseStaticFiles();
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }
    }
}
