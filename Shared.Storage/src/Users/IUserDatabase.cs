using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Users
{
    public interface IUserDatabase
    {
        /// <summary>
        /// The users with the given ids, or all users when no id is given.
        /// </summary>
        Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

        /// <summary>
        /// Creates a user without an id (giving it the next id), or updates one whose timestamp
        /// is the stored one.
        /// </summary>
        Task<ServerUser> SaveUserAsync(ServerUser user, CancellationToken cancellationToken);
    }
}
