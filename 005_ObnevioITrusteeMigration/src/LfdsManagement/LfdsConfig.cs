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
        public ObservableCollection<OrganizationData> organizations = new ObservableCollection<OrganizationData>();
    }
}
