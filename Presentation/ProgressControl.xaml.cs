/*
 * Runs the account-migration step of the wizard. It takes the app state manager, the cache entry
 * list and the migration manager from the Unity container. It then shows and enables the window's
 * buttons depending on whether a saved run is being resumed. Start or restart runs the migration
 * on a background worker; when that finishes, it enables next and exit and writes a text report of
 * counts taken from the cache entries. Each handler it attaches to the window's buttons is
 * detached once it fires, since those buttons outlive this step.
 */
using Obnevio.ITrusteeMigration;
using Obnevio.ITrusteeMigration.AppStateManagement;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Unity;
using static Presentation.CopyableMessageBox;
using Resources = Obnevio.ITrusteeMigration.Properties.Resources;

namespace Presentation
{
    /// <summary>
    /// Interaction logic for ProgressControl.xaml
    /// </summary>
    public partial class ProgressControl : UserControl
    {
        private WizardWindow _wizardWindow;

        private IAccountMigrationManager migrationWorker { get; set; }
        private IAppStateManager appStateManager { get; set; }

        public CacheEntryModels CacheEntryModels { get; set; }

        public ProgressControl()
        {
            appStateManager = App.container.Resolve<IAppStateManager>();
            // The registered list must actually be a CacheEntryModels; otherwise the cast yields
            // null and the later DoneWork and Count calls throw a NullReferenceException.
            CacheEntryModels = App.container.Resolve<IList<CacheEntryModel>>() as CacheEntryModels;
            migrationWorker = App.container.Resolve<IAccountMigrationManager>();
            InitializeComponent();
        }

        /// <summary>
        /// The window collapses and disables every action button before creating this control. So
        /// each branch below only has to turn on the buttons it needs, and any button it leaves
        /// alone stays hidden.
        /// </summary>
        public ProgressControl(WizardWindow wizardWindow) : this()
        {
            _wizardWindow = wizardWindow;
            if (appStateManager.IsExecutionResumed)
            {
                // In both branches next is shown but disabled until the run completes. The exit
                // button is shown disabled only when FormsSync is false; otherwise it stays
                // collapsed as the window left it.
                if (appStateManager.FormsSync)
                {
                    _wizardWindow.nextButton.Click += NextButton_Click;
                    _wizardWindow.nextButton.Visibility = Visibility.Visible;
                    _wizardWindow.nextButton.IsEnabled = false;
                }
                else
                {
                    _wizardWindow.nextButton.Click += NextButton_Click;
                    _wizardWindow.nextButton.Visibility = Visibility.Visible;
                    _wizardWindow.nextButton.IsEnabled = false;
                    _wizardWindow.exitButton.Visibility = Visibility.Visible;
                    _wizardWindow.exitButton.IsEnabled = false;
                }
                // A resumed run offers restart instead of start, and both lead to the same
                // ExecAccountMigration handler.
                _wizardWindow.restartButton.Click += ExecAccountMigration;
                _wizardWindow.restartButton.Visibility = Visibility.Visible;
                _wizardWindow.restartButton.IsEnabled = true;
            }
            else
            {
                _wizardWindow.startButton.Click += ExecAccountMigration;
                _wizardWindow.startButton.Visibility = Visibility.Visible;
                _wizardWindow.startButton.IsEnabled = true;

                _wizardWindow.nextButton.Click += NextButton_Click;
                _wizardWindow.nextButton.Visibility = Visibility.Visible;
                _wizardWindow.nextButton.IsEnabled = false;

                _wizardWindow.exitButton.Visibility = Visibility.Visible;
                _wizardWindow.exitButton.IsEnabled = false;
            }
            report.Text = string.Empty;
            // Progress is reset only for a fresh run, so a resumed run keeps the DoneWork count
            // loaded from the saved state.
            if (!appStateManager.IsExecutionResumed)
            {
                CacheEntryModels.DoneWork = 0;
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            _wizardWindow.nextButton.Click -= NextButton_Click;
            _wizardWindow.GoToFormsMigration();
        }

        private void ExecAccountMigration(object sender, RoutedEventArgs e)
        {
            // Both sources are detached, so further clicks while the worker runs cannot start a
            // second migration.
            _wizardWindow.startButton.Click -= ExecAccountMigration;
            _wizardWindow.restartButton.Click -= ExecAccountMigration;
            // A BackgroundWorker created on the UI thread raises RunWorkerCompleted back on that
            // thread, which lets the completion handler update the controls directly.
            BackgroundWorker worker = new BackgroundWorker();
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            worker.DoWork += worker_DoWork;
            worker.RunWorkerAsync();
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a thread-pool thread, so nothing here may touch WPF elements.
            migrationWorker.DoWork();
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A failure is rethrown on the UI thread. The rest of the handler is skipped, so the
            // buttons stay disabled and no report is written.
            if (e.Error != null)
            {
                throw e.Error;
            }
            CacheEntryModels.DoneWork = CacheEntryModels.TotalWork;
            // The window is null only when the parameterless constructor was used, which attaches
            // no button handlers.
            if (_wizardWindow != null)
            {
                _wizardWindow.restartButton.IsEnabled = false;
                _wizardWindow.startButton.IsEnabled = false;
                _wizardWindow.nextButton.IsEnabled = true;
                _wizardWindow.exitButton.IsEnabled = true;
            }
            report.Text = Obnevio.ITrusteeMigration.Properties.Resources.WPF_Progress_Report_Completed + System.Environment.NewLine;

            // Licensed and unlicensed completed users are counted separately. For example, 3
            // licensed and 2 unlicensed users at LfsComplete give one line with 3 and another with
            // 2.
            int successCounter = CacheEntryModels.Count(c => c.TrusteeStatus == TrusteeStatus.LfsComplete && c.IsLicensed == true && c.TrusteeType == TrusteeType.ObnevioUser);
            if (successCounter > 0)
            {
                report.Text += string.Format(Obnevio.ITrusteeMigration.Properties.Resources.WPF_Progress_Report_SuccessfullyMigratedAccount + System.Environment.NewLine, successCounter);
            }

            int migratedCounter = CacheEntryModels.Count(c => c.TrusteeStatus == TrusteeStatus.LfsComplete && c.IsLicensed == false && c.TrusteeType == TrusteeType.ObnevioUser);
            if (migratedCounter > 0)
            {
                report.Text += string.Format(Obnevio.ITrusteeMigration.Properties.Resources.WPF_Progress_Report_AccountMigratedWithoutLicense + System.Environment.NewLine, migratedCounter);
            }

            // Failures need a status ordered before LfsComplete and a non-null Error. An
            // unfinished entry without an error is not counted in any line.
            int failCounter = CacheEntryModels.Count(c => c.TrusteeStatus < TrusteeStatus.LfsComplete && c.TrusteeType == TrusteeType.ObnevioUser && c.Error != null);
            if (failCounter > 0)
            {
                report.Text += string.Format(Obnevio.ITrusteeMigration.Properties.Resources.WPF_Progress_Report_FailedAccountMigration + System.Environment.NewLine, failCounter);
            }

            int userUnmigrated = CacheEntryModels.Count(c => c.TrusteeStatus == TrusteeStatus.Exclude && c.TrusteeType == TrusteeType.ObnevioUser);

            if (userUnmigrated > 0)
            {
                report.Text += string.Format(Obnevio.ITrusteeMigration.Properties.Resources.WPF_Progress_Report_ExcludedUserAccounts + System.Environment.NewLine, userUnmigrated);
            }

            var successGroupCounter = CacheEntryModels.Count(c => c.TrusteeStatus == TrusteeStatus.LfsComplete && c.TrusteeType == TrusteeType.ObnevioGroup);
            if (successGroupCounter > 0)
            {
                report.Text += string.Format(Obnevio.ITrusteeMigration.Properties.Resources.WPF_Progress_Report_GroupAccountsSuccess + System.Environment.NewLine, successGroupCounter);
            }

            int failGroupCounter = CacheEntryModels.Count(c => c.TrusteeStatus < TrusteeStatus.LfsComplete && c.TrusteeType == TrusteeType.ObnevioGroup && c.Error != null);
            if (failGroupCounter > 0)
            {
                report.Text += string.Format(Obnevio.ITrusteeMigration.Properties.Resources.WPF_Progress_Report_FailedGroupAccounts + System.Environment.NewLine, failGroupCounter);
            }

            // The `<=` comparison includes completed users as well as unfinished ones. Each user
            // entry with a non-null Emails list adds its own line, with the addresses joined by ",
            // " (for example two addresses give "a, b").
            var conflictingEmailsList = CacheEntryModels.Where(c => c.TrusteeStatus <= TrusteeStatus.LfsComplete && c.TrusteeType == TrusteeType.ObnevioUser && c.Emails != null);
            foreach (var entry in conflictingEmailsList)
            {
                report.Text += string.Format(Obnevio.ITrusteeMigration.Properties.Resources.WPF_Progress_Report_ConflictingEmails + System.Environment.NewLine, entry.Username, string.Join(", ", entry.Emails));
            }
        }

        /// <summary>
        /// Opens the error details only when the clicked TextBlock shows the failed-status text.
        /// The row is taken from the grid's CurrentItem, and the full Error.ToString() text is
        /// shown in a copyable box.
        /// </summary>
        private void ShowError(object sender, RoutedEventArgs e)
        {
            if ((e.Source as TextBlock)?.Text == Obnevio.ITrusteeMigration.Properties.Resources.TrusteeStatus_Failed)
            {
                CopyableMessageBox.Show((accountProgressGrid.CurrentItem as CacheEntryModel).Error.ToString(), Obnevio.ITrusteeMigration.Properties.Resources.WPF_Progress_ErrorDetails);
            }
        }
    }
}
