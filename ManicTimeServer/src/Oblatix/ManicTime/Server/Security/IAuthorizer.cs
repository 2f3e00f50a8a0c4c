using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Security
{
    /// <summary>
    /// The operations the signed-in user of the current request may perform.
    /// </summary>
    public interface IAuthorizer
    {
        Task<Operation[]> GetAuthorizedOperationsAsync(CancellationToken cancellationToken);

        Task<bool> IsAuthorizedAsync(Operation operation, CancellationToken cancellationToken);
    }
}
