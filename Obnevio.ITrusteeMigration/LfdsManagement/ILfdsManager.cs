using Obnevio.ITrusteeMigration.SharedModels;
using System.Collections.Generic;

namespace Obnevio.ITrusteeMigration.LfdsManagement
{
    /// <summary>
    /// Creates the migrated accounts in the directory server's target organization.
    /// </summary>
    public interface ILfdsManager
    {
        List<OrganizationMemberData> GetTrusteesWithinOrganization(int? organizationId = null);

        void AddAttributeDefinitions();

        CreateUserResult CreateUser(UserData user);

        void RequirePasswordReset(string lfdsSid);

        /// <returns>The SID of the new group.</returns>
        string CreateGroup(GroupData lfsGroup);

        void AddGroupMembers(string lfdsGroupSid, List<string> memberLfdsSids);
    }
}
