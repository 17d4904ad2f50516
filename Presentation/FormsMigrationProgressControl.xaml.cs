/*
 * Runs the forms migration on a background worker and shows its progress in a wizard step. The
 * constructor takes the shared account cache and the migration manager from the container. It then
 * scales the progress bar to the number of entries whose trustee status is LfsComplete. Clicking
 * start launches the worker, and DoWork reports each progress item from the manager.
 * ProgressChanged writes each report to the details text on the UI thread and collects failures.
 * RunWorkerCompleted enables the wizard's exit button and reveals the error-details button if any
 * failure was collected.
 */
using Obnevio.ITrusteeMigration;
using Obnevio.ITrusteeMigration.AppStateManagement;
using Obnevio.ITrusteeMigration.SharedModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Unity;


namespace Presentation
{
    /// <summary>
    /// Interaction logic for FormsMigrationProgressControl.xaml
    /// </summary>
    public partial class FormsMigrationProgressControl : UserControl, INotifyPropertyChanged
    {
        #region public members

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propname)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propname));
        }
        #endregion
        #region fields
        private string _errorDetails = "";
        private readonly WizardWindow _wizardWindow;
        private readonly IList<CacheEntryModel> _accountStates;
        private IAccountMigrationManager _migrationManager;
        #endregion

        #region constructors
        public FormsMigrationProgressControl(WizardWindow wizardWindow)
        {
            _wizardWindow = wizardWindow;
            _accountStates = App.container.Resolve<IList<CacheEntryModel>>();
            _migrationManager = App.container.Resolve<IAccountMigrationManager>();

            InitializeComponent();
            var accountsMigrated = (from entry in _accountStates
                                    where entry.TrusteeStatus == TrusteeStatus.LfsComplete
                                    select entry).Count();

            // Reported progress is set on this maximum as is, not as a percentage: with 10
            // LfsComplete entries, a report of 5 fills the bar halfway.
            this.progressBar.Maximum = accountsMigrated;

            // Exit is shown now but stays disabled until RunWorkerCompleted enables it, so the
            // wizard cannot be left mid-run.
            _wizardWindow.exitButton.Visibility = Visibility.Visible;
            _wizardWindow.exitButton.IsEnabled = false;
        }
        #endregion
        #region private-methods

        public void StartMigration(object sender, RoutedEventArgs e)
        {
            // Disabled while the run goes on, so a second click cannot start a second worker.
            this.start.IsEnabled = false;
            var migrationBackgroundWorker = new BackgroundWorker();
            migrationBackgroundWorker.RunWorkerCompleted += RunWorkerCompleted;
            migrationBackgroundWorker.ProgressChanged += ProgressChanged;

            migrationBackgroundWorker.WorkerReportsProgress = true;
            migrationBackgroundWorker.DoWork += DoWork;
            migrationBackgroundWorker.RunWorkerAsync();
        }
        private void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A failure in DoWork surfaces here on the UI thread and goes to the app's handler;
            // start and exit stay disabled.
            if (e.Error != null)
            {
                throw e.Error;
            }
            // Start stays disabled after a run, so this control runs the migration only once.
            this.start.IsEnabled = false;
            // The error-details button appears only when ProgressChanged recorded at least one
            // failure.
            if (_errorDetails != "")
                errorDetails.Visibility = Visibility.Visible;
            this._wizardWindow.exitButton.IsEnabled = true;
        }
        private void DoWork(object sender, DoWorkEventArgs e)
        {
            var worker = sender as BackgroundWorker;
            
            // This loop runs on a pool thread and must not touch controls. ReportProgress hands
            // each item to ProgressChanged on the UI thread.
            foreach (var progressObject in _migrationManager.StartFormsMigration())
            {
                worker.ReportProgress(progressObject.progress, progressObject.status);
            }
        }

        private void ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

            this.progressBar.Value = e.ProgressPercentage;

            // UserState must be a List<FormsProgressStatus>, otherwise this cast throws on the UI
            // thread.
            foreach (var status in (List<FormsProgressStatus>)e.UserState)
            {
                if (status.success)
                {
                    var msg = new Run(status.statusDescription + Environment.NewLine);
                    this.details.Inlines.Add(msg);
                }
                else
                {
                    // A failure is shown in red. It is also appended to _errorDetails as a
                    // username header, then its details and a blank line, which errorDetails_Click
                    // shows in one box.
                    var msg = new Run(status.statusDescription + Environment.NewLine + status.error + Environment.NewLine);
                    msg.Foreground = Brushes.Red;
                    this.details.Inlines.Add(msg);

                    _errorDetails += (status.username + " " + Obnevio.ITrusteeMigration.Properties.Resources.WPF_FormsProg_ErrorDetailsLower + ":" + Environment.NewLine);
                    _errorDetails += (status.errorDetails.ToString() + Environment.NewLine + Environment.NewLine);
                }
            }
        }

        private void errorDetails_Click(object sender, RoutedEventArgs e)
        {
            CopyableMessageBox.Show(_errorDetails, Obnevio.ITrusteeMigration.Properties.Resources.WPF_FormsProg_ErrorDetailsUpper);

        }
        #endregion
    }
}
