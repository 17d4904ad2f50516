/*
 * Lists the saved application-state files so the user can resume an interrupted migration or start
 * a new one. Each file name is parsed as a timestamp, and the files are shown newest first. Resume
 * is enabled only while a row is selected. Resuming loads the chosen state and goes to forms
 * migration if that load succeeds, or to LFS configuration otherwise.
 */
using Obnevio.ITrusteeMigration;
using Obnevio.ITrusteeMigration.AppStateManagement;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Unity;
using Resources = Obnevio.ITrusteeMigration.Properties.Resources;

namespace Presentation
{
    /// <summary>
    /// Interaction logic for ResumeNoticeControl.xaml
    /// </summary>
    public partial class ResumeNoticeControl : UserControl
    {
        private IAppStateManager _cacheManager;
        private ITraceManager _traceManager;
        private WizardWindow _wizardWindow;
        public ObservableCollection<AppStateFileItem> FileInfos { get; set; }
        public ResumeNoticeControl(WizardWindow wizardWindow)
        {
            FileInfos = new ObservableCollection<AppStateFileItem>();
            _wizardWindow = wizardWindow;
            _cacheManager = App.container.Resolve<IAppStateManager>();
            _traceManager = App.container.Resolve<ITraceManager>();

            InitializeComponent();

            // The names are fixed-width digit strings ordered from year down to milliseconds, so
            // sorting them as strings in descending order puts the newest file first.
            foreach (var fileInfo in _cacheManager.GetApplicationStateFiles().OrderByDescending(fn => fn.Filename))
            {
                // The pattern requires exactly 17 digits; any file name that does not match throws
                // a FormatException out of the constructor. The digits are read as UTC.
                var fileTimestamp = DateTime.ParseExact(fileInfo.Filename, "yyyyMMddHHmmssfff", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal);
                FileInfos.Add(new AppStateFileItem() { Filename = fileInfo.Filename, SourceInfo = fileInfo.SourceInfo, TargetInfo = fileInfo.TargetInfo, Timestamp = fileTimestamp });
            }

            _wizardWindow.resumeButton.Visibility = Visibility.Visible;
            // Resume stays disabled until a row is selected, so the cast of SelectedItem in
            // ResumeButton_Click has an item to work with.
            _wizardWindow.resumeButton.IsEnabled = false;
            _wizardWindow.startNewButton.Visibility = Visibility.Visible;
            _wizardWindow.startNewButton.IsEnabled = true;
            _wizardWindow.resumeButton.Click += ResumeButton_Click;
            _wizardWindow.startNewButton.Click += StartNewButton_Click;
        }

        private void StartNewButton_Click(object sender, RoutedEventArgs e)
        {
            _traceManager.Verbose(Obnevio.ITrusteeMigration.Properties.Resources.WPF_Resume_Trace_NewChosen);
            // Both handlers are detached on either choice, because both choices leave this step
            // and the buttons stay on the window.
            _wizardWindow.resumeButton.Click -= ResumeButton_Click;
            _wizardWindow.startNewButton.Click -= StartNewButton_Click;
            _wizardWindow.GoToLfsConfig();
        }

        private void ResumeButton_Click(object sender, RoutedEventArgs e)
        {
            _wizardWindow.resumeButton.Click -= ResumeButton_Click;
            _wizardWindow.startNewButton.Click -= StartNewButton_Click;
            // The rows are AppStateFileItem, which derives from AppStateFileInfo, so the cast to
            // the base type succeeds.
            var selectedFileInfo = (AppStateFileInfo)dataGrid.SelectedItem;
            _traceManager.Verbose(string.Format(Obnevio.ITrusteeMigration.Properties.Resources.WPF_Resume_Trace_ResumeChosen, selectedFileInfo.Filename));

            // A false result from Init drops back to LFS configuration instead of resuming.
            var result = _cacheManager.Init(selectedFileInfo.Filename);
            if (result)
            {
                _wizardWindow.GoToFormsMigration();
            }
            else
            {
                _wizardWindow.GoToLfsConfig();
            }
        }

        private void listBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _wizardWindow.resumeButton.IsEnabled = true;
        }

        private void dataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection disables resume again, which keeps the invariant that resume
            // is enabled only while a row is selected.
            if (e.AddedItems.Count > 0)
            {
                _wizardWindow.resumeButton.IsEnabled = true;
            }
            else
            {
                _wizardWindow.resumeButton.IsEnabled = false;
            }
        }
    }

    /// <summary>
    /// Adds the timestamp parsed from the file name so the grid can show it next to the source and
    /// target info.
    /// </summary>
    public class AppStateFileItem : AppStateFileInfo
    {
        public DateTime Timestamp { get; set; }
    }
}
