using Obnevio.ITrusteeMigration.AppStateManagement;
using Obnevio.ITrusteeMigration.Properties;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Obnevio.ITrusteeMigration
{
    /// <summary>
    /// Representation of the LFS and LFDS duplicate name content for the update duplicates review window
    /// </summary>
    public class DuplicateNameModel : INotifyPropertyChanged
    {
        private string _name;
        private string _organizationPath;
        private string _lfsSid;
        private string _lfdsSid;
        private string _newName;
        private string _reason;
        private ObservableCollection<string> _actionOptions;
        private string _action;
        private bool _isValid;

        /// <summary>
        /// On property changed event for bindings
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Calls the binding's property changed action with given property
        /// </summary>
        /// <param name="propname"></param>
        public void OnPropertyChanged(string propname)
        {
            // With no subscribers, raising a change is a no-op rather than an exception.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propname));
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public DuplicateNameModel()
        {
            // No handler can be attached yet while the constructor runs, so these setters raise
            // nothing and only leave both values null.
            Name = null;
            Action = null;
        }

        /// <summary>
        /// The duplicate trustee's name
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// The organization that the duplicate trustee is under
        /// </summary>
        public string OrganizationPath
        {
            get { return _organizationPath; }
            set
            {
                _organizationPath = value;
                OnPropertyChanged("OrganizationPath");
            }
        }

        /// <summary>
        /// The LFS sid of the duplicate trustee
        /// </summary>
        public string LfsSid
        {
            get { return _lfsSid; }
            set
            {
                _lfsSid = value;
                OnPropertyChanged("LfsSid");
            }
        }

        /// <summary>
        /// The LFDS sid of the dulicate trustee
        /// </summary>
        public string LfdsSid
        {
            get { return _lfdsSid; }
            set
            {
                _lfdsSid = value;
                OnPropertyChanged("LfdsSid");
            }
        }

        /// <summary>
        /// The new name of the duplicate trustee
        /// </summary>
        public string NewName
        {
            get { return _newName; }
            set
            {
                _newName = value;
                OnPropertyChanged("NewName");
            }
        }

        /// <summary>
        /// The duplicate name issue, either a duplicate name in LFDS or the name is invalid in LFDS
        /// </summary>
        public string Reason
        {
            get { return _reason; }
            set
            {
                _reason = value;
                OnPropertyChanged("Reason");
            }
        }

        /// <summary>
        /// The action options for resolving the issue for this duplicate trustee
        /// </summary>
        public ObservableCollection<string> ActionOptions
        {
            get { return _actionOptions; }
            set
            {
                _actionOptions = value;
                OnPropertyChanged("ActionOptions");
            }
        }

        /// <summary>
        /// The action selected for this duplicate trustee
        /// </summary>
        public string Action
        {
            get { return _action; }
            set
            {
                _action = value;
                OnPropertyChanged("Action");
                // IsRename has no setter and is computed from _action, so its change must be
                // raised here too. Otherwise bindings to IsRename keep showing the old value.
                OnPropertyChanged("IsRename");
            }
        }

        /// <summary>
        /// True if the action for this duplicate trustee is to Rename, false if not
        /// </summary>
        public bool IsRename
        {
            // The match is exact and case-sensitive, so "rename", " Rename" or null all give
            // false.
            get { return _action == "Rename"; }
        }

        /// <summary>
        /// The trustee type, LFS user, group, or property group, or LFDS folder property
        /// </summary>
        public TrusteeType Type { get; set; }

        /// <summary>
        /// True if the new name is valid, false if not
        /// </summary>
        public bool IsValid
        {
            get { return _isValid; }
            set
            {
                _isValid = value;
                OnPropertyChanged("IsValid");
            }
        }

        /// <summary>
        /// The duplicate name issue message
        /// </summary>
        public string DisplayMessage
        {
            get
            {
                // Any other Reason, including null, falls through to the not-valid message.
                // OrganizationPath is only used in the duplicate message.
                if (Reason == "Duplicate Name")
                {
                    return string.Format(Resources.WPF_DupNameVal_AlreadyExists, Name, OrganizationPath);
                }
                else
                {
                    return string.Format(Resources.WPF_DupNameVal_NotValid, Name);
                }
            }
        }
    }
}
