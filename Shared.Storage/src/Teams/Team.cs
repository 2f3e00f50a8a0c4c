/*
 * Holds a team as an immutable value made of an id, a name, a member array, and the stored
 * timestamp and update time. Every member-changing method builds a new Team through
 * CreateFromValues, so the member list always passes through GetDistinctMembers. The id, name,
 * timestamp and update time are carried over unchanged. CreateNew gives an unsaved team with id 0,
 * no members and no timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManicTime.Storage;

namespace Shared.Storage.Teams
{
    public class Team
    {
        public int TeamId { get; }
        public string Name { get; }
        public TeamMember[] Members { get; }

        // saved properties
        public RandomSequence Timestamp { get; }
        public DateTime UpdatedUtcTime { get; }

        // private ctor
        private Team(int teamId, string name, TeamMember[] members, RandomSequence timestamp, DateTime updatedUtcTime)
        {
            TeamId = teamId;
            Name = name;
            // A null member list becomes an empty array, so Members is never null and Includes can
            // always enumerate it.
            Members = members ?? new TeamMember[0];
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }

        // static factories
        public static Team CreateNew(string teamName)
        {
            return new Team(0, teamName, null, null, DateTime.UtcNow);
        }

        public static Team CreateFromValues(int teamId, string name, IEnumerable<TeamMember> members,
                                            RandomSequence timestamp, DateTime updatedUtcTime)
        {
            return new Team(teamId, name, GetDistinctMembers(members).ToArray(), timestamp, updatedUtcTime);
        }

        // instance methods

        public bool Includes(TeamMember member)
        {
            return Includes(member.UserId, member.DeviceName);
        }

        public bool Includes(int memberId, string deviceName)
        {
            return Members.Any(m => m.Includes(memberId, deviceName));
        }

        public Team UpdateName(string newName)
        {
            // Returns the same instance when the name is unchanged; otherwise returns a copy that
            // keeps the current members, timestamp and update time.
            return newName == Name ? this : new Team(TeamId, newName, Members, Timestamp, UpdatedUtcTime);
        }

        public Team AddMembers(params TeamMember[] members)
        {
            return AddMembers((IEnumerable<TeamMember>)members);
        }
        
        public Team AddMembers(IEnumerable<TeamMember> members)
        {
            return SetMembers(Members.Concat(members));
        }

        public Team SetMembers(params TeamMember[] members)
        {
            return SetMembers((IEnumerable<TeamMember>)members);
        }
        
        public Team SetMembers(IEnumerable<TeamMember> members)
        {
            return CreateFromValues(TeamId, Name, members, Timestamp, UpdatedUtcTime);
        }

        public Team RemoveMember(int memberId)
        {
            // Drops every entry for that user, whether or not the entry names a device.
            return SetMembers(Members.Where(m => m.UserId != memberId));
        }

        // private methods

        private static IEnumerable<TeamMember> GetDistinctMembers(IEnumerable<TeamMember> members)
        {
            if (members == null)
                return Enumerable.Empty<TeamMember>();

            // make array to avoid evaluating twice
            var membersArray = members.Distinct().ToArray(); // distinct to remove duplicate members
            // Entries without a device name stand for the whole user; ToDictionary throws if two
            // distinct such entries share a user id.
            var membersWithAllSourceNames = membersArray.Where(m => m.DeviceName == null).ToDictionary(m => m.UserId);

            // return in order
            return membersWithAllSourceNames.Values
                                            .Concat(membersArray.Where(m => m.DeviceName != null && !membersWithAllSourceNames.ContainsKey(m.UserId)));
        }
    }
}
