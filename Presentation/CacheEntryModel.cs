/*
 * Wraps an account state so a WPF view can bind to it. Each overridden property writes through to
 * the base AccountState and raises PropertyChanged only when the new value differs from the stored
 * one. Setting a source property also raises change notices for the read-only display strings
 * built from it (status description, error message, duplicate-action description), because those
 * strings have no setters to raise their own. The display strings are JsonIgnore, so serializing
 * an entry keeps only the underlying state. IsExcluded maps a checkbox onto TrusteeStatus and
 * sends the change through the TrusteeStatus override, so listeners on TrusteeStatus also see it.
 */
using Obnevio.ITrusteeMigration;
using Obnevio.ITrusteeMigration.AppStateManagement;
using Obnevio.ITrusteeMigration.Properties;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Presentation
{
    public class CacheEntryModel : AccountState, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Every caller in this class passes an explicit name, so the CallerMemberName default is
        /// never used here.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public override TrusteeStatus TrusteeStatus
        {
            get
            {
                return base.TrusteeStatus;
            }
            set
            {
                if (value != base.TrusteeStatus)
                {
                    base.TrusteeStatus = value;
                    NotifyPropertyChanged(nameof(TrusteeStatus));
                    // needs to notify these properties too in the view
                    NotifyPropertyChanged(nameof(TrusteeStatusDescription));
                }
            }
        }

        public override Exception Error
        {
            get
            {
                return base.Error;
            }
            set
            {
                if (value != base.Error)
                {
                    base.Error = value;
                    NotifyPropertyChanged(nameof(Error));
                    // needs to notify these properties too in the view
                    NotifyPropertyChanged(nameof(TrusteeStatusDescription));
                    NotifyPropertyChanged(nameof(ErrorMessage));
                }
            }
        }

        public override string Username
        {
            get
            {
                return base.Username;
            }
            set
            {
                if (value != base.Username)
                {
                    base.Username = value;
                    NotifyPropertyChanged(nameof(Username));
                    // The name is a string literal, not nameof, so renaming members will not
                    // update it.
                    NotifyPropertyChanged("LfdsUserName");
                }
            }
        }

        public override string RenamedUsername
        {
            get
            {
                return base.RenamedUsername;
            }
            set
            {
                if (value != base.RenamedUsername)
                {
                    base.RenamedUsername = value;
                    NotifyPropertyChanged(nameof(RenamedUsername));
                    NotifyPropertyChanged("LfdsUserName");
                    // The Rename description embeds RenamedUsername, so it goes stale unless it is
                    // re-announced here.
                    NotifyPropertyChanged(nameof(DupActionDescription));
                }
            }
        }

        public bool IsExcluded
        {
            get
            {
                return base.TrusteeStatus == TrusteeStatus.Exclude;
            }
            set
            {
                // Only a real change of the exclusion state goes further, so setting the current
                // value raises nothing.
                if (value != (base.TrusteeStatus == TrusteeStatus.Exclude))
                {
                    // Through the override, so the status change reaches the view and the progress.
                    TrusteeStatus = value
                        ? TrusteeStatus.Exclude
                        : TrusteeStatus.NotYetMigrated;

                    // Clearing the box always sets NotYetMigrated, whatever the status was before
                    // exclusion: an excluded row that is unchecked becomes NotYetMigrated.
                    NotifyPropertyChanged(nameof(IsExcluded));
                }
            }
        }

        public bool IsExcludeEditable
        {
            get
            {
                // The exclusion checkbox is editable for every entry except the one whose
                // TrusteeId is 2.
                return TrusteeId != 2;
            }
        }

        public override bool? IsLicensed
        {
            get
            {
                return base.IsLicensed;
            }
            set
            {
                // The nullable compare treats null, false and true as three distinct values, so
                // changing null to false still raises a notice.
                if (value != IsLicensed)
                {
                    base.IsLicensed = value;
                    NotifyPropertyChanged("IsLicensed");
                }
            }
        }

        public override DupAction? DupAction
        {
            get
            {
                return base.DupAction;
            }
            set
            {
                if (value != base.DupAction)
                {
                    base.DupAction = value;
                    NotifyPropertyChanged(nameof(DupAction));
                    NotifyPropertyChanged(nameof(DupActionDescription));
                }
            }
        }

        [JsonIgnore]
        public string DupActionDescription
        {
            get
            {
                // For Rename with RenamedUsername "jdoe2" this gives "Rename to jdoe2". Any other
                // action gives its enum name, and a null DupAction gives an empty string, because
                // Nullable ToString returns "" when there is no value.
                if (base.DupAction == Obnevio.ITrusteeMigration.AppStateManagement.DupAction.Rename)
                {
                    return "Rename to " + RenamedUsername;
                }
                return base.DupAction.ToString();
            }
        }

        [JsonIgnore]
        public string ErrorMessage
        {
            get
            {
                // Null when there is no error, which binds as empty text.
                return Error?.Message;
            }
        }

        [JsonIgnore]
        public string TrusteeStatusDescription
        {
            get
            {
                // Any error overrides the status. With no error and status Exclude the key is
                // "TrusteeStatus_Exclude"; with an error it is always "TrusteeStatus_Failed".
                string resourceKey = (Error == null) ? "TrusteeStatus_" + TrusteeStatus.ToString() : "TrusteeStatus_Failed";
                // If the resource is missing, the raw enum name is shown, even when an error chose
                // the Failed key.
                return Resources.ResourceManager.GetString(resourceKey) ?? TrusteeStatus.ToString();
            }
        }

        [JsonIgnore]
        public string TrusteeTypeDescription
        {
            get
            {
                // Every trustee type other than ObnevioUser is shown as "Group".
                return (TrusteeType != TrusteeType.ObnevioUser) ? "Group" : "User";
            }
        }
    }
}
