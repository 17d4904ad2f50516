using System.Collections.Generic;

namespace Obnevio.ITrusteeMigration.SharedModels
{
    /// <summary>
    /// Information about a local group stored in SessionState
    /// </summary>
    public class GroupData
    {
        /// <summary>
        /// Group Name
        /// </summary>
        public string GroupName;

        /// <summary>
        /// Group Sid
        /// </summary>
        public string GroupSid;

        /// <summary>
        /// Group Trustee Id
        /// </summary>
        public int GroupTrusteeId;

        /// <summary>
        /// Ids of the members within the local group
        /// </summary>
        public List<int> GroupMembersID;

        /// <summary>
        /// Sids of the members withing the local group
        /// </summary>
        public List<string> GroupMembersSID;

        /// <summary>
        /// Whether or not the SessionState representation is a partial representation,
        /// meaning all data has not been populated it, only partial identifying data.
        /// The full information can be obtained by calling GetGroup(Sid).
        /// </summary>
        public bool Partial;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="groupName"></param>
        /// <param name="groupSid"></param>
        /// <param name="groupTrusteeId"></param>
        /// <param name="partial">
        /// Whether or not the SessionState representation is a partial representation,
        /// meaning all data has not been populated it, only partial identifying data.
        /// The full information can be obtained by calling GetGroup(Sid).
        /// </param>
        public GroupData(string groupName, string groupSid, int groupTrusteeId, bool partial = false)
        {
            GroupSid = groupSid;
            GroupTrusteeId = groupTrusteeId;
            GroupName = groupName;
            // The member lists start empty and are never null after construction. They are
            // separate lists, so nothing here keeps IDs and SIDs the same length or in matching
            // order.
            GroupMembersID = new List<int>();
            GroupMembersSID = new List<string>();
            // On a partial group, empty member lists may only mean the members were not loaded,
            // not that the group has none.
            Partial = partial;
        }

    }
}
