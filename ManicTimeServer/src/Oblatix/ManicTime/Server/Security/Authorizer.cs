using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;

namespace Oblatix.ManicTime.Server.Security
{
    /// <summary>
    /// Each stored role of the user is the name of an operation granted (case-insensitive);
    /// other names grant nothing, and nobody signed in holds no operation.
    /// </summary>
    public class Authorizer : IAuthorizer
    {
        private readonly RequestStore _requestStore;

        public Authorizer(RequestStore requestStore)
        {
            _requestStore = requestStore;
        }

        public Task<Operation[]> GetAuthorizedOperationsAsync(CancellationToken cancellationToken)
        {
            var roles = _requestStore.User?.Roles ?? new string[0];
            return Task.FromResult(Enum.GetValues<Operation>().Where(o => roles.Contains(o.ToString(), StringComparer.OrdinalIgnoreCase)).ToArray());
        }

        public async Task<bool> IsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
        {
            return (await GetAuthorizedOperationsAsync(cancellationToken).ConfigureAwait(false)).Contains(operation);
        }
    }
}
