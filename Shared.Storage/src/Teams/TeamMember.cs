using System;

namespace Shared.Storage.Teams
{
    /// <summary>
    /// A user in a team, with all their devices (DeviceName null) or one device. Equal members
    /// have the same user and device.
    /// </summary>
    public class TeamMember : IEquatable<TeamMember>
    {
        public TeamMember(int userId, string deviceName)
        {
            UserId = userId;
            DeviceName = deviceName;
        }

        public int UserId { get; }

        public string DeviceName { get; }

        public bool Includes(int userId, string deviceName)
        {
            return UserId == userId && (DeviceName == null || string.Equals(DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
        }

        public bool Equals(TeamMember other)
        {
            return other != null && UserId == other.UserId && DeviceName == other.DeviceName;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as TeamMember);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(UserId, DeviceName);
        }
    }
}
