using Obnevio.ITrusteeMigration.LfdsManagement;
using Obnevio.ITrusteeMigration.LfsManagement;
using System;
using System.Collections.Generic;

namespace Obnevio.ITrusteeMigration.AppStateManagement
{
    /// <summary>
    /// Keeps the state of one migration run and saves it to a file so that the run can be resumed.
    /// </summary>
    public interface IAppStateManager
    {
        /// <returns>True if the loaded state is complete, else false.</returns>
        bool Init(string filename);

        IEnumerable<AppStateFileInfo> GetApplicationStateFiles();

        bool IsExecutionResumed { get; }

        LfsConfig LfsConfig { get; set; }

        LfdsConfig LfdsConfig { get; set; }

        IList<FormsConfig> FormsConfigs { get; set; }

        bool FormsSync { get; set; }

        void SyncAccountStates(LfsTrustees lfsTrustees);

        void Save(bool newFile = false);

        void AddSucceedFormsDb(string lfsSid, string serverName, string database);

        void TrusteeMerged(string LFSSID, string LFDSSID);

        void TrusteeRenamed(string LFSSID, string newName);

        void AddConflictingEmails(string lfsSid, List<string> emails);

        void UpdateAccountState(string lfsSid, TrusteeStatus? status = null, string lfdsSid = null, bool? isLicensed = null,
            DupAction? dupAction = null, string newName = null, Exception exception = null);

        void ClearErrors();
    }
}
