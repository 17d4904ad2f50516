/*
 * Groups what one state file holds: the repository, directory server and Forms connection
 * settings, the FormsSync flag, and the per-account states, typed as T so that an AccountState
 * subtype fits.
 */
using Obnevio.ITrusteeMigration.LfdsManagement;
using Obnevio.ITrusteeMigration.LfsManagement;
using System.Collections.Generic;

namespace Obnevio.ITrusteeMigration.AppStateManagement
{
    /// <summary>
    /// Everything that a state file holds.
    /// </summary>
    public class AppState<T> where T : AccountState
    {
        public LfsConfig LfsConfig { get; set; }

        public LfdsConfig LfdsConfig { get; set; }

        public IList<FormsConfig> FormsConfigs { get; set; }

        public bool FormsSync { get; set; }

        public IList<T> AccountStates { get; set; }
    }
}
