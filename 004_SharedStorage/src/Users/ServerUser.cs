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
        public DateTime UpdatedUtcTime { get; set; }
        public RandomSequence Timestamp { get; set; }
    }
}
