using Shared.Storage.Users;

namespace Oblatix.ManicTime.Server.Host
{
    /// <summary>
    /// Per request: the signed-in user, null when nobody signed in.
    /// </summary>
    public class RequestStore
    {
        public ServerUser User { get; set; }
    }
}
