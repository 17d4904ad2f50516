using System.Collections.ObjectModel;

namespace Obnevio.ITrusteeMigration.LfdsManagement
{
    /// <summary>
    /// An organization of the directory server, with its child organizations.
    /// </summary>
    public class OrganizationData
    {
        public int ID { get; set; }

        public string Name { get; set; }

        public ObservableCollection<OrganizationData> Children { get; set; } = new ObservableCollection<OrganizationData>();

        public void AddChild(OrganizationData child)
        {
            Children.Add(child);
        }
    }
}
