using System.Collections.ObjectModel;

namespace Obnevio.ITrusteeMigration.LfdsManagement
{
    /// <summary>
    /// Connection and sign-in settings of the directory server. The password is never stored.
    /// </summary>
    public class LfdsConfig
    {
        public string serverName;
        public bool useSsl;
        public string database;
        public bool useWinlogin;
        public string username;
        public string loginOrganization;
        /// <summary>
        /// The target organization.
        /// </summary>
        public int organizationId;
        public ObservableCollection<OrganizationData> organizations = new ObservableCollection<OrganizationData>();
    }
}
