/*
 * Server startup type that adds nothing to its Startup base.
 */
using Oblatix.ManicTime.Server.Hosting;

namespace ManicTimeServer
{
    public class ServerStartup : Startup
    {
    }
}
