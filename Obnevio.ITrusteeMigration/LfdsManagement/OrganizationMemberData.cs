using System.Collections.Generic;

namespace Obnevio.ITrusteeMigration.LfdsManagement
{
    /// <summary>
    /// The users and groups of one organization, with its path from the root.
    /// </summary>
    public class OrganizationMemberData
    {
        public OrganizationMemberData(int id, string name, string organizationPath)
        {
            ID = id;
            Name = name;
            OrganizationPath = organizationPath;
        }

        public int ID { get; set; }

        public string Name { get; set; }

        public string OrganizationPath { get; set; }

        public IEnumerable<MemberData> Users { get; set; }

        public IEnumerable<MemberData> Groups { get; set; }
    }

    /// <summary>
    /// A user or group of the directory server.
    /// </summary>
    public class MemberData
    {
        public string SID { get; set; }

        public string Name { get; set; }
    }
}
