using System;
using ManicTime.Storage;

namespace Shared.Storage.Users
{
    public class ServerUser
    {
        public int UserId { get; set; }
        public string UserKey { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// The password as ASP.NET Core's PasswordHasher hashes it; null until a password is set.
        /// </summary>
        public string PasswordHash { get; set; }
        /// <summary>
        /// Names of the operations the user may perform.
        /// </summary>
        public string[] Roles { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public RandomSequence Timestamp { get; set; }
    }
}
