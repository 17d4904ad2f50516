using Obnevio.ITrusteeMigration.SharedModels;
using System;
using System.Collections.Generic;

namespace Obnevio.ITrusteeMigration.AppStateManagement
{
    /// <summary>
    /// The migration state of one repository account.
    /// </summary>
    public class AccountState
    {
        public int TrusteeId { get; set; }

        public string LFSSID { get; set; }

        /// <summary>
        /// The SID of the account in the directory server, once it has one.
        /// </summary>
        public string LFDSSID { get; set; }

        public virtual string Username { get; set; }

        public virtual string RenamedUsername { get; set; }

        public virtual TrusteeStatus TrusteeStatus { get; set; }

        public TrusteeType TrusteeType { get; set; }

        public virtual bool? IsLicensed { get; set; }

        public bool IsAdmin { get; set; }

        public bool IsDisabled { get; set; }

        public virtual DupAction? DupAction { get; set; }

        /// <summary>
        /// The conflicting email addresses of the user, if any.
        /// </summary>
        public List<string> Emails { get; set; }

        /// <summary>
        /// The Forms databases, as "server:database", already migrated for this account.
        /// </summary>
        public List<string> FormsDbs { get; set; }

        public UserData UserData { get; set; }

        public GroupData GroupData { get; set; }

        public virtual Exception Error { get; set; }
    }
}
