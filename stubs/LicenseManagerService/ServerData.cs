// Stand-in for the directory server: what one server holds. Each server is the JSON file
// <LMS_STANDIN_DIR>/<serverName>.json, read at every call and written back after every change.
using System.Collections.Generic;

namespace Obnevio.LicenseManager.LMO.LicenseManagerService
{
    internal class ServerData
    {
        public List<Realm> Realms { get; set; } = new List<Realm>();
    }

    /// <summary>
    /// One database of the server. New SIDs are the domain SID followed by the next RID.
    /// </summary>
    internal class Realm
    {
        public string Name { get; set; }
        public string DomainSid { get; set; }
        public int NextRid { get; set; } = 1000;
        public List<Container> Organizations { get; set; } = new List<Container>();
        public List<StoredUser> Users { get; set; } = new List<StoredUser>();
        public List<Group> Groups { get; set; } = new List<Group>();
        public List<AttributeDefinition> AttributeDefinitions { get; set; } = new List<AttributeDefinition>();
        public List<StoredIdentityProvider> IdentityProviders { get; set; } = new List<StoredIdentityProvider>();
        public List<ADGSRule> ADGSRules { get; set; } = new List<ADGSRule>();
    }

    /// <summary>
    /// A user with what only the server sees: the password that signs in, and what an import set.
    /// </summary>
    internal class StoredUser : User
    {
        public string Password { get; set; }
        public string Comments { get; set; }
        public string Salt { get; set; }
        public string DerivedPassword { get; set; }
        public string Flags { get; set; }
        public Dictionary<string, string> Attributes { get; set; }
        public Dictionary<string, string[]> Claims { get; set; }
    }

    internal class StoredIdentityProvider : IdentityProvider
    {
        public AccessControlEntry[] ACEs { get; set; }
        public SamlSettings SamlSettings { get; set; }
        public SidAndName[] DirectoryGroups { get; set; }
    }
}
