/*
 * Exposes every user through a StoreCache that is given UserDatabase's full-list query as its
 * loader and UserDatabase's save counter as its version.
 */
using Shared.Storage.Caching;

namespace Shared.Storage.Users.Caching
{
    public class UserCache
    {
        private readonly StoreCache<ServerUser> _cache;

        public UserCache(UserDatabase userDatabase)
        {
            _cache = new StoreCache<ServerUser>(ct => userDatabase.GetUsersAsync(ct), () => userDatabase.Version);
        }

        public ServerUser[] Users => _cache.Values;
    }
}
