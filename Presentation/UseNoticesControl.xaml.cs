/*
 * First wizard step, which shows the accept button. When the user accepts, it checks whether any
 * saved application-state files exist: if so it goes to the resume notice, otherwise straight to
 * LFS configuration.
 */
using Obnevio.ITrusteeMigration;
using Obnevio.ITrusteeMigration.AppStateManagement;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Unity;
using Resources = Obnevio.ITrusteeMigration.Properties.Resources;

namespace Presentation
{
    /// <summary>
    /// Interaction logic for UseNoticesControl.xaml
    /// </summary>
    public partial class UseNoticesControl : UserControl
    {
        private readonly WizardWindow _wizardWindow;
        private readonly IAppStateManager _cacheManager;
        private readonly ITraceManager _traceManager;

        public UseNoticesControl(WizardWindow wizardWindow)
        {
            InitializeComponent();
            _wizardWindow = wizardWindow;
            _traceManager = App.container.Resolve<ITraceManager>();
            _cacheManager = App.container.Resolve<IAppStateManager>();
            _wizardWindow.acceptButton.Visibility = Visibility.Visible;
            _wizardWindow.acceptButton.IsEnabled = true;
            _wizardWindow.acceptButton.Click += AcceptButton_Click;
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            _traceManager.Verbose(Obnevio.ITrusteeMigration.Properties.Resources.WPF_Notices_Trace_AcceptClicked);
            // Detached before navigating, because the accept button belongs to the window and
            // would otherwise keep this handler after the step is replaced.
            _wizardWindow.acceptButton.Click -= AcceptButton_Click;
            // Any saved state file counts as an incomplete run, whatever its contents.
            if (_cacheManager.GetApplicationStateFiles().Any())
            {
                _traceManager.Verbose(Obnevio.ITrusteeMigration.Properties.Resources.WPF_Notices_IncompleteProcessesFound);
                _wizardWindow.GoToResumeNotice();
            }
            else
            {
                _traceManager.Verbose(Obnevio.ITrusteeMigration.Properties.Resources.WPF_Notices_NoIncompleteProcesses);
                _wizardWindow.GoToLfsConfig();
            }
        }
    }
}
