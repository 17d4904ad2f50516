using FontAwesome.WPF;
using Obnevio.ITrusteeMigration;
using Obnevio.ITrusteeMigration.AppStateManagement;
using Obnevio.ITrusteeMigration.LfsManagement;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Unity;

namespace Presentation
{
    /// <summary>
    /// Interaction logic for ExcludeAccountControl.xaml
    /// </summary>
    public partial class ExcludeAccountControl : UserControl
    {
        private WizardWindow _wizardWindow;
        private IAccountMigrationManager migrationWorker { get; set; }
        private ILfsManager lfsManager { get; set; }
        private IAppStateManager cacheManager { get; set; }
        public CacheEntryModels CacheEntryModels { get; set; } // Entries to show user
        private LfsTrustees dataSaveToLfds;
        private TrusteeStatus[] editableStatuses = new TrusteeStatus[] {
                TrusteeStatus.Uncreated,
                TrusteeStatus.Exclude,
            };

        public ExcludeAccountControl(WizardWindow wizardWindow)
        {
            _wizardWindow = wizardWindow; // Pass reference to WizardWindow for navigation
            cacheManager = App.container.Resolve<IAppStateManager>();
            migrationWorker = App.container.Resolve<IAccountMigrationManager>();
            lfsManager = App.container.Resolve<ILfsManager>();
            // The cast throws InvalidCastException unless the list registered in the container is
            // a CacheEntryModels.
            CacheEntryModels = (CacheEntryModels)App.container.Resolve<IList<CacheEntryModel>>(); // Shared class holds instance

            InitializeComponent();

            // Listen for changes to collection
            CacheEntryModels.CollectionChanged += CacheEntryModels_CollectionChanged;

            // Listen for changes to items
            foreach (CacheEntryModel item in CacheEntryModels)
            {
                // Items already in the list are hooked here. Items added later are hooked in
                // CacheEntryModels_CollectionChanged, so both paths are needed.
                item.PropertyChanged += Item_PropertyChanged;
            }

            //enable and link next button
            _wizardWindow.nextButton.Visibility = Visibility.Visible;
            // nextButton is shared by every wizard step, so this handler is removed again in
            // NextButton_Click to keep it from firing on later steps.
            _wizardWindow.nextButton.Click += NextButton_Click;

            // Render spinner before loading is done
            loadGridSpinner.Visibility = Visibility.Visible;


            //read trustees in the background
            BackgroundWorker worker = new BackgroundWorker();
            // The worker is started on the UI thread, so the completed handler runs there and may
            // update the spinner and grid.
            worker.RunWorkerCompleted += worker_RunWorkerInitCompleted;
            worker.WorkerReportsProgress = true;
            worker.DoWork += worker_DoWorkInit;
            worker.RunWorkerAsync(); //initial account read and lfsdata
        }

        private void worker_DoWorkInit(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread, so it must only store the result and not touch any
            // controls.
            this.dataSaveToLfds = lfsManager.ReadTrustees();
        }

        /// <summary>
        /// Worker on complete for initalizing account and lfsdata
        /// 
        /// Initializes the migration worker, closes loadgrid, renders keepAdmin grid
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void worker_RunWorkerInitCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // Rethrown on the UI thread so a failed read is not silently dropped. The lines
                // below are skipped, so the spinner stays visible and the grid stays hidden.
                throw e.Error;
            }

            // Runs only after ReadTrustees has finished, so init always receives the trustees that
            // were just read.
            migrationWorker.init(this.dataSaveToLfds);

            //close spinner and open grid
            loadGridSpinner.Visibility = Visibility.Collapsed;
            keepAdminGrid.Visibility = Visibility.Visible;

            // Sets the Next button state from the loaded data before the operator changes
            // anything.
            validateAdminSelection();
        }

        /// <summary>
        /// Event listerner for next button component on WizardWindow. 
        /// 
        /// Leaves this visual component and renders wizardwindow content for Duplicate Name (confirmation).
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            _wizardWindow.nextButton.Click -= NextButton_Click;

            // Go to next step (Duplicate Name)
            _wizardWindow.GoToDupName();
        }

        /// <summary>
        /// Handles changes to CacheEntryModels collection (mainly Add and Remove operations)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CacheEntryModels_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (INotifyPropertyChanged item in e.OldItems)
                {
                    item.PropertyChanged -= Item_PropertyChanged;
                }
                validateAdminSelection();
            }
            if (e.NewItems != null)
            {
                foreach (INotifyPropertyChanged item in e.NewItems)
                {
                    item.PropertyChanged += Item_PropertyChanged;
                }
                validateAdminSelection();
            }
        }

        /// <summary>
        /// Handles changes to properties in current CacheEntryModels items
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Item_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // When keepAdmin checkbox is toggled
            if (e.PropertyName == nameof(CacheEntryModel.IsExcluded))
            {
                // Only the toggled entry is resynced from its own IsExcluded flag, so the other
                // entries keep their statuses.
                CacheEntryModel entryModel = (CacheEntryModel)sender;
                entryModel.TrusteeStatus = entryModel.IsExcluded ? TrusteeStatus.Exclude : TrusteeStatus.Uncreated;
                validateAdminSelection();
            }
        }

        /// <summary>
        /// Checks if at least one enabled admin is selected to 'keep'
        /// </summary>
        /// <returns>true if an enabled admin is kept, false otherwise</returns>
        private bool validateAdminSelection()
        {
           // Checks the whole collection, not only the filtered rows. An empty collection gives
           // false, which shows the error and disables Next.
           bool currentAdminsKept = CacheEntryModels.Any(ce => ce.IsAdmin && ce.IsExcluded && !ce.IsDisabled);

            ClearMessage(messageLabel);
            if (!currentAdminsKept)
            {
                DisplayMessage(Obnevio.ITrusteeMigration.Properties.Resources.WPF_ExcludeAcc_ErrorMessage, Brushes.Red, messageLabel);
            }

            // nullcheck for testing
            if(_wizardWindow != null)
            {
                _wizardWindow.nextButton.IsEnabled = currentAdminsKept;
            }

            return currentAdminsKept;
        }

        private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
        {
            AccountState account = (AccountState)e.Item;
            // Every item must be an AccountState or the cast throws. Only admins whose status is
            // Uncreated or Exclude are listed.
            e.Accepted = account.IsAdmin && editableStatuses.Contains(account.TrusteeStatus);
        }

        private void DisplayMessage(string text, Brush brush, Label label)
        {
            label.Content = text;
            label.Foreground = brush;
            label.Visibility = Visibility.Visible;
        }

        private void ClearMessage(Label label)
        {
            label.Visibility = Visibility.Collapsed;
        }
    }
}
