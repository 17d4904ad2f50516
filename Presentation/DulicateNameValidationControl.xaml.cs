/*
 * Drives the wizard step where duplicate user and group names are resolved before migration. The
 * constructor gets its services from the app container, disables the shared Next button, hooks its
 * click, and at once asks the migration manager for the duplicate lists, which the view binds to
 * through DataContext. Each Next click runs Validation: new names are checked against the naming
 * rule and for availability, then every row must have an action, and then both lists go to
 * SolveDuplicateName. Only on success does the control unhook the click and move the wizard on to
 * progress. Feedback appears in a single label, colored green or red, and rows are flagged through
 * IsValid.
 */
using Obnevio.ITrusteeMigration;
using Obnevio.ITrusteeMigration.Properties;
using Unity;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Presentation
{
    public partial class DulicateNameValidationControl : UserControl, INotifyPropertyChanged
    {
        private WizardWindow _wizardWindow;
        private ITraceManager _traceManager;
        private IAccountMigrationManager _migrationWorker;

        private ObservableCollection<DuplicateNameModel> _duplicateUserList;
        private ObservableCollection<DuplicateNameModel> _duplicateGroupList;
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(String propname)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propname));
            }
        }

        public ObservableCollection<DuplicateNameModel> DuplicateUserList {
            get { return _duplicateUserList; }
            set {
                _duplicateUserList = value;
                OnPropertyChanged("DuplicateUserList");
            }
        }

        public ObservableCollection<DuplicateNameModel> DuplicateGroupList
        {
            get { return _duplicateGroupList; }
            set
            {
                _duplicateGroupList = value;
                OnPropertyChanged("DuplicateGroupList");
            }
        }

        public DulicateNameValidationControl(WizardWindow wizardWindow)
        {
            this._wizardWindow = wizardWindow;
            _traceManager = App.container.Resolve<ITraceManager>();
            _migrationWorker = App.container.Resolve<IAccountMigrationManager>();

            // The lists are created before InitializeComponent, so the bindings never see null
            // collections.
            DuplicateUserList = new ObservableCollection<DuplicateNameModel>();
            DuplicateGroupList = new ObservableCollection<DuplicateNameModel>();

            InitializeComponent();
            DataContext = this;

            // Next stays disabled until StartValidation has loaded the lists.
            _wizardWindow.nextButton.Visibility = Visibility.Visible;
            _wizardWindow.nextButton.IsEnabled = false;
            _wizardWindow.nextButton.Click += NextButton_Click;

            // Runs synchronously, so the duplicate query completes inside the constructor.
            StartValidation();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (Validation())
            {
                // The button belongs to the wizard window, so the handler is removed before moving
                // on. Otherwise a later step's Next would run this validation again.
                _wizardWindow.nextButton.Click -= NextButton_Click;
                _wizardWindow.GoToProgress();
            }
        }

        #region private function ============================================

        private void StartValidation()
        {
            // Item1 holds the duplicate users and Item2 the duplicate groups.
            var dupNameList = _migrationWorker.DuplicateNameValidation();
            this.DuplicateUserList = dupNameList.Item1;
            this.DuplicateGroupList = dupNameList.Item2;
            bool noDupName = !DuplicateUserList.Any() && !DuplicateGroupList.Any();
            if (_wizardWindow != null)
            {
                // Next is enabled whether or not conflicts exist, and clicking it still runs
                // Validation.
                _wizardWindow.nextButton.IsEnabled = true;
            }

            if (noDupName)
            {
                // no conflict
                this.DisplayMessage(Obnevio.ITrusteeMigration.Properties.Resources.WPF_DupNameVal_Message_NoConflicts, Brushes.Green,
                    this.duplicateNameErrorLabel);
            }
            else
            {
                // Conflicts found
                this.DisplayMessage(Obnevio.ITrusteeMigration.Properties.Resources.WPF_DupNameVal_Message_Conflicts, Brushes.Red,
                    this.duplicateNameErrorLabel);
            }
        }

        private bool Validation()
        {
            this._traceManager.Verbose(Obnevio.ITrusteeMigration.Properties.Resources.WPF_DupNameVal_Trace_ValidateClick);
            this.ClearMessage(this.duplicateNameErrorLabel);

            // The name check shows its own message, so failing here returns without adding
            // another.
            if (!ValidateNewNameHelper())
            {
                return false;
            }

            // Validate Duplicate Name List
            if (!ValidateDuplicateNameView())
            {
                this._traceManager.Error(Obnevio.ITrusteeMigration.Properties.Resources.WPF_DupNameVal_Trace_MissingInputs);
                this.DisplayMessage(string.Format(Obnevio.ITrusteeMigration.Properties.Resources.WPF_DupNameVal_Message_ActionSelIsRequired, Environment.NewLine),
                    Brushes.Red, this.duplicateNameErrorLabel);
                return false;
            }

            // if any duplicate user and group is resolved with new name and not conflict with existing name
            var parameter = new Tuple<ObservableCollection<DuplicateNameModel>, ObservableCollection<DuplicateNameModel>>(this._duplicateUserList, this._duplicateGroupList);
            // Any failure while resolving is shown and traced, and it keeps the wizard on this
            // step.
            try
            {
                _traceManager.Verbose(Obnevio.ITrusteeMigration.Properties.Resources.WPF_DupNameVal_Trace_Resolving);
                _migrationWorker.SolveDuplicateName(parameter);
                _traceManager.Verbose(Obnevio.ITrusteeMigration.Properties.Resources.WPF_DupNameVal_Trace_Resolving_Success);
            }
            catch (Exception ex)
            {
                // The shown text joins a resource prefix, a line break and the original message.
                // The wrapped exception keeps the original as its inner exception for the trace.
                string errorMsg = Obnevio.ITrusteeMigration.Properties.Resources.WPF_DupNameVal_Trace_Resolving_Exception + Environment.NewLine + ex.Message;
                Exception ex1 = new Exception(errorMsg, ex);
                this.DisplayMessage(ex1.Message, Brushes.Red, duplicateNameErrorLabel);
                this._traceManager.Error(errorMsg);
                this._traceManager.Error(ex1);
                return false;
            }

            // resolved
            duplicateUserList.IsEnabled = false;
            // The grids are locked once the names are resolved, so the rows sent to
            // SolveDuplicateName can no longer be edited.
            duplicateGroupList.IsEnabled = false;
            _wizardWindow.nextButton.IsEnabled = true;

            // Display Success Message
            this.DisplayMessage(Obnevio.ITrusteeMigration.Properties.Resources.WPF_DupNameVal_Message_AllResolved,
                Brushes.Green, this.duplicateNameErrorLabel);

            return true;
        }

        /// <summary>
        /// Validate duplicate Name list in View side
        /// </summary>
        /// <returns>true if validation is success</returns>
        private bool ValidateDuplicateNameView()
        {
            bool isAllSuccess = true;

            // Users and groups are checked alike here, and every row is reset to valid before it
            // is tested.
            ObservableCollection<DuplicateNameModel>[] testSource = { _duplicateUserList, _duplicateGroupList };
            foreach (var curSource in testSource)
            {
                foreach (var item in curSource)
                {
                    item.IsValid = true;
                    // Every row needs an action, and a Rename row also needs a non-blank new name.
                    // Actions are compared as strings.
                    if (item.Action == null || item.Action == "Rename" && string.IsNullOrWhiteSpace(item.NewName))
                    {
                        // A row with no action, or a Rename row with a blank new name, fails; all
                        // rows are still visited so that each bad row is flagged.
                        item.IsValid = false;
                        isAllSuccess = false;
                    }
                }
            }

            return isAllSuccess;
        }

        private static bool BreaksNamingRule(string name)
        {
            // Matches a single quote, double quote, asterisk or question mark anywhere, or a
            // dollar sign at the very end: "svc$" breaks the rule, "a$b" does not.
            Regex regExpName = new Regex(@"['""\*\?]|\$$");
            return regExpName.IsMatch(name);
        }

        /// <summary>
        /// Validation for lostfocus event of newname textbox
        /// </summary>
        /// <param name="sender">textbox</param>
        /// <param name="e">eventArgs</param>
        private void ValidateNewName(object sender, RoutedEventArgs e)
        {
            // The result is discarded on lost focus; only the message and the row flags matter
            // here.
            ValidateNewNameHelper();
        }

        /// <summary>
        /// Helper func for validateNewName and ValidateDuplicateName
        /// </summary>
        /// <returns>true if succeed</returns>
        private bool ValidateNewNameHelper()
        {
            // namesFollowRule tracks forbidden characters and namesAvailable tracks names that are
            // taken or repeated. The two flags choose which message is shown.
            this.ClearMessage(this.duplicateNameErrorLabel);
            // namesFollowRule records a forbidden character and namesAvailable records a name that
            // is taken or repeated; together they choose the message.
            bool namesFollowRule = true;
            bool namesAvailable = true;

            foreach (var user in this._duplicateUserList)
            {
                string newName = user.NewName;
                user.IsValid = true; // assume success
                // Users whose action is not Rename are skipped and left valid. Groups below are
                // checked whenever they have a non-blank name, whatever their action.
                if (user.Action != "Rename")
                {
                    continue;
                }

                // Blank names pass here; ValidateDuplicateNameView catches a Rename row left
                // blank.
                if (!string.IsNullOrEmpty(newName?.Trim()))
                {
                    // The blank test trims the name, but the naming rule and the availability
                    // check get the untrimmed name.
                    if (BreaksNamingRule(user.NewName))
                    {
                        user.IsValid = false;
                        namesFollowRule = false; // one of the name is not valid
                    }
                    else if (!_migrationWorker.ValidateNewName(newName)) // not available
                    {
                        user.IsValid = false;
                        namesAvailable = false; // one of the name is already existed
                    }
                    else if (this._duplicateUserList.Count(u => u.Action == "Rename"
                        && u.NewName?.ToLower() == newName.ToLower()) +
                        this._duplicateGroupList.Count(u => u.NewName?.ToLower() == newName.ToLower()) > 1) // same name within list
                    {
                        // The count includes this row, so more than one means another row shares
                        // the name regardless of case. A user renamed to "Sales" plus a group
                        // named "sales" gives 2 and fails both.
                        user.IsValid = false;
                        namesAvailable = false; // confict with each other!
                    }
                }
            }
            foreach (var group in this._duplicateGroupList)
            {
                string newName = group.NewName;
                group.IsValid = true;   // assume success
                if (!string.IsNullOrEmpty(newName?.Trim()))
                {
                    if (BreaksNamingRule(group.NewName))
                    {
                        group.IsValid = false;
                        namesFollowRule = false; // one of the name is not valid
                    }
                    else if (!_migrationWorker.ValidateNewName(newName)) // not available
                    {
                        group.IsValid = false;
                        namesAvailable = false; // one of the name is already existed
                    }
                    else if (this._duplicateUserList.Count(u => u.Action == "Rename" &&
                        u.NewName?.ToLower() == newName.ToLower()) +
                        this._duplicateGroupList.Count(u => u.NewName?.ToLower() == newName.ToLower()) > 1) // same name within list
                    {
                        group.IsValid = false;
                        namesAvailable = false; // confict with each other!
                    }
                }
            }

            if (!namesAvailable || !namesFollowRule)
            {
                // Only taken names shows NameAlreadyExists, only rule breaks shows NameNotValid,
                // and both together shows the two messages on separate lines.
                if (namesFollowRule)
                {
                    this.DisplayMessage(Obnevio.ITrusteeMigration.Properties.Resources.WPF_DupNameVal_Message_NameAlreadyExists,
                        Brushes.Red, this.duplicateNameErrorLabel);
                }
                else if (namesAvailable)
                {
                    this.DisplayMessage(Obnevio.ITrusteeMigration.Properties.Resources.WPF_DupNameVal_Message_NameNotValid,
                        Brushes.Red, this.duplicateNameErrorLabel);
                }
                else
                {
                    this.DisplayMessage(Obnevio.ITrusteeMigration.Properties.Resources.WPF_DupNameVal_Message_NameAlreadyExists
                    + Environment.NewLine + Obnevio.ITrusteeMigration.Properties.Resources.WPF_DupNameVal_Message_NameNotValid,
                        Brushes.Red, this.duplicateNameErrorLabel);
                }
            }

            // True only when no row broke the naming rule and every new name is free and unique.
            return namesAvailable && namesFollowRule;
        }

        private void DisplayMessage(string text, Brush brush, System.Windows.Controls.Label label)
        {
            label.Content = text;
            label.Foreground = brush;
            // Shows the label with the given text and color, replacing any earlier message.
            label.Visibility = Visibility.Visible; // make it visible
        }

        private void ClearMessage(System.Windows.Controls.Label label)
        {
            // Hidden keeps the label's layout space, so the grids do not shift when a message
            // comes and goes.
            label.Visibility = Visibility.Hidden; // remove label from view
        }

        #endregion
    }
}
