using Obnevio.ITrusteeMigration.SharedModels;
using System.Collections.Generic;

namespace Obnevio.ITrusteeMigration.LfsManagement
{
    /// <summary>
    /// The local users and groups of the repository.
    /// </summary>
    public class LfsTrustees
    {
        public List<UserData> Users { get; set; }

        public List<GroupData> Groups { get; set; }
    }
}
