using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Settings
{
    public interface IServerSettingsService
    {
        /// <summary>
        /// The stored settings, or the defaults when none are stored.
        /// </summary>
        Task<ServerSettings> GetAsync(CancellationToken cancellationToken);

        Task SaveAsync(ServerSettings settings, CancellationToken cancellationToken);
    }
}
