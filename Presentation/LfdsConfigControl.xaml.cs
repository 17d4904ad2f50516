namespace Presentation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using Unity;
    using LfdsManagement;
    using System.ComponentModel;
    using System.Collections.ObjectModel;
    using Obnevio.ITrusteeMigration;
    using Obnevio.ITrusteeMigration.AppStateManagement;
    using Obnevio.ITrusteeMigration.LfdsManagement;

    /// <summary>
    /// LFDS configuration screen data binding and functions.
    /// </summary>
    /// <seealso cref="System.Windows.Controls.UserControl"/>
    public partial class LfdsConfigControl : UserControl, INotifyPropertyChanged
    {
        private readonly WizardWindow _wizardWindow;

        private readonly LfdsManager _lfdsManager;
       
        /// <summary>
        /// Server name and SSL flag of the last successful database load. LoadDatabases skips
        /// reloading while both are unchanged.
        /// </summary>
        private string _oldServerName;
        
        private bool _oldUseSsl;
   
        private readonly IAppStateManager _cacheManager;
        
        private readonly ITraceManager _traceManager;

        /// <summary>
        /// Captured in the constructor from the password box and used to reset every field that was
        /// marked red.
        /// </summary>
        private readonly Brush _defaultBorderBrush;

        private readonly LfdsConfig _lfdsSettings;

        /// <seealso cref="INotifyPropertyChanged.PropertyChanged"/>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        public void OnPropertyChanged(String propname)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propname));
            }
        }

        /// <summary>
        /// Gets the name of the server, i.e. 'localhost'. 
        /// </summary>
        /// <value>The name of the server.</value>
        ///
        public string Server
        {
            get
            {
                // All properties read the cached settings. The XAML bindings are OneWay, so edits
                // are never written back. Connect and Login read the controls directly.
                return _lfdsSettings.serverName;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [use SSL].
        /// </summary>
        /// <value><c>true</c> if [use SSL]; otherwise, <c>false</c>.</value>
        public bool UseSsl
        {
            get
            {
                return _lfdsSettings.useSsl;
            }
        }

        /// <summary>
        /// Gets the name of the database to be connected. 
        /// </summary>
        /// <value>The database.</value>
        public string Database
        {
            get
            {
                return _lfdsSettings.database;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [use win login].
        /// </summary>
        /// <value><c>true</c> if [use win login]; otherwise, <c>false</c>.</value>
        public bool UseWinlogin
        {
            get
            {
                return _lfdsSettings.useWinlogin;
            }
        }

        /// <summary>
        /// Gets the organization used to log in.
        /// </summary>
        /// <value>The user org.</value>
        public string LoginOrganization
        {
            get
            {
                return _lfdsSettings.loginOrganization;
            }
        }

        /// <summary>
        /// Gets the name of the user.
        /// </summary>
        /// <value>The name of the user.</value>
        public string Username
        {
            get
            {
                return _lfdsSettings.username;
            }
        }

        /// <summary>
        /// Gets the organization tree.
        /// </summary>
        /// <value>The organization tree.</value>
        public ObservableCollection<OrganizationData> OrganizationTree
        {
            get
            {
                return _lfdsSettings.organizations; 
            }
        }

        /// <summary>
        /// LfdsConfigControl constructor.
        /// </summary>
        /// <param name="wizardWindow">WizardWindow object.</param>
        public LfdsConfigControl(WizardWindow wizardWindow)
        {
            _wizardWindow = wizardWindow;
            InitializeComponent();
            // Binding to this control makes the XAML fields show the cached settings.
            this.DataContext = this;

            IUnityContainer container = App.container;
            // The cast only works while the container maps ILfdsManager to LfdsManager. Any other
            // mapping throws InvalidCastException.
            _lfdsManager = (LfdsManager)container.Resolve<ILfdsManager>();
            _traceManager = container.Resolve<ITraceManager>();

            _cacheManager = container.Resolve<IAppStateManager>();
            _lfdsSettings = _cacheManager.LfdsConfig;
            // On a resumed run the saved settings are locked. The database box is made editable so
            // its Text binding can show the saved name, because no database list is loaded on
            // resume. The password is never cached, so it stays enabled unless Windows login is
            // used.
            if (_cacheManager.IsExecutionResumed)
            {
                this.server.IsEnabled = false;
                this.useSsl.IsEnabled = false;
                this.database.IsEditable = true;
                this.database.IsEnabled = false;
                this.useWindowsAuth.IsEnabled = false;
                this.userName.IsEnabled = false;
                if (_lfdsSettings.useWinlogin)
                {
                    this.passWord.IsEnabled = false;
                }
                this.organization.IsEnabled = false;
                this.loginOrganization.IsEnabled = false;
                
            }
            // Next is visible but disabled until a target organization is picked, or until login
            // succeeds on a resumed run.
            _wizardWindow.nextButton.Visibility = System.Windows.Visibility.Visible;
            _wizardWindow.nextButton.IsEnabled = false;
            ClearMessage(messageLabel);
            // This handler is attached to the shared wizard button. NextButton_Click detaches it
            // so later screens do not trigger it again.
            _wizardWindow.nextButton.Click += NextButton_Click;
            _defaultBorderBrush = passWord.BorderBrush;
        }

        /// <summary>
        /// Raises the next button click event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // This detaches before navigating, so the handler runs at most once per control
            // instance.
            _wizardWindow.nextButton.Click -= NextButton_Click;
            _wizardWindow.GoToExcludeAccount();
        }

        /// <summary>
        /// Displays the message.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="brush">The brush.</param>
        /// <param name="label">The label.</param>
        private void DisplayMessage(string text, Brush brush, Label label)
        {
            label.Content = text;
            label.Foreground = brush;
            label.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Clears the message.
        /// </summary>
        /// <param name="label">The label.</param>
        private void ClearMessage(Label label)
        {
            label.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Connects to the directory server.
        /// </summary>
        /// <param name="sender">The object where the event handler is attached.</param>
        /// <param name="e">This contains the event data.</param>
        private void Connect(object sender, RoutedEventArgs e)
        {
            _traceManager.Verbose(Obnevio.ITrusteeMigration.Properties.Resources.WPF_LfdsConfig_Trace_ConnectClicked);
            ClearMessage(messageLabel);
            server.BorderBrush = _defaultBorderBrush;
            // Only an empty name is rejected. A name of only spaces passes this check.
            if (string.IsNullOrEmpty(server.Text))
            {
                server.BorderBrush = Brushes.Red;
                DisplayMessage(Obnevio.ITrusteeMigration.Properties.Resources.WPF_LfdsConfig_RequiredServername_Message, Brushes.Red, messageLabel);
                _traceManager.Warning(Obnevio.ITrusteeMigration.Properties.Resources.WPF_LfdsConfig_Trace_MissingInputs);
                return;
            }
            loadDBSpinner.Visibility = Visibility.Visible;
            // Values are read on the UI thread because the worker thread cannot touch controls. A
            // nullable bool gives "True", "False", or an empty string for null, and only "True"
            // means SSL.
            string[] arguments = new string[2];
            arguments[0] = server.Text;
            arguments[1] = useSsl.IsChecked.ToString();
            BackgroundWorker worker = new BackgroundWorker();
            worker.RunWorkerCompleted += worker_RunWorkerConnectCompleted;
            worker.DoWork += worker_DoWorkConnect;
            worker.RunWorkerAsync(arguments);
        }

        /// <summary>
        /// This function runs in a background thread.
        /// </summary>
        /// <param name="sender">Worker sender.</param>
        /// <param name="e">Worker argument.</param>
        void worker_DoWorkConnect(object sender, DoWorkEventArgs e)
        {
            string[] args = (string[])e.Argument;
            try
            {
                // An exception here reaches worker_RunWorkerConnectCompleted as e.Error.
                _lfdsManager.Connect(args[0], args[1] == "True");
            } catch (Exception ex)
            {
                //just caching here an work around. The parent will handle the UI object
                throw ex;
            }
        }

        /// <summary>
        /// Runs on thread execution completed.
        /// </summary>
        /// <param name="sender">Background worker object.</param>
        /// <param name="e">Event args.</param>
        private void worker_RunWorkerConnectCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // This runs on the UI thread. On error the server fields stay enabled so the user can
            // retry.
            if (e.Error != null)
            {
                loadDBSpinner.Visibility = Visibility.Hidden;
                // When there is no inner exception, the null-conditional adds nothing after the
                // line break.
                DisplayMessage(e.Error.Message + "\n" + e.Error.InnerException?.Message, Brushes.Red, messageLabel);
                _traceManager.Error(e.Error);
                return;
            }
            else
            {
                DisplayMessage(Obnevio.ITrusteeMigration.Properties.Resources.WPF_LfdsConfig_Connect_Success, Brushes.Green, messageLabel);
                // The server fields are locked after a successful connect so the database list and
                // login always match the connected server.
                connectButton.IsEnabled = false;
                server.IsEnabled = false;
                useSsl.IsEnabled = false;
                // On a resumed run the login fields stay locked from the constructor and no
                // database list is fetched.
                if (!_cacheManager.IsExecutionResumed)
                {
                    this.database.IsEnabled = true;
                    this.loginOrganization.IsEnabled = true;
                    this.useWindowsAuth.IsEnabled = true;
                    // User name and password are editable only while Windows authentication is
                    // unchecked.
                    this.userName.IsEnabled = !useWindowsAuth.IsChecked.GetValueOrDefault();
                    LoadDatabases();
                }
                this.passWord.IsEnabled = !useWindowsAuth.IsChecked.GetValueOrDefault();
                loginButton.IsEnabled = true;
                loadDBSpinner.Visibility = Visibility.Hidden;
                dbLoaded.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Load the databases from the directory server.
        /// </summary>
        private void LoadDatabases()
        {
            ClearMessage(messageLabel);
            // The first call always loads, because _oldServerName starts null and Connect rejects
            // an empty server. A repeated call with the same server and SSL flag keeps the current
            // list.
            if (_oldServerName == server.Text)
            {
                if (_oldUseSsl == useSsl.IsChecked)
                {
                    return;
                }
            }

            try
            {
                // This runs synchronously on the UI thread. The remembered server values update
                // only after a successful load, so a failure makes the next call try again.
                database.ItemsSource = _lfdsManager.GetDatabases();
                _oldServerName = server.Text;
                _oldUseSsl = (bool)useSsl.IsChecked;
                ClearMessage(messageLabel);
            }
            catch (Exception ex)
            {
                loadDBSpinner.Visibility = Visibility.Hidden;
                DisplayMessage(
                    Obnevio.ITrusteeMigration.Properties.Resources.WPF_LfdsConfig_Connect_Failed + Environment.NewLine + ex.Message + Environment.NewLine + ex.InnerException?.Message,
                    Brushes.Red,
                    messageLabel);
                _traceManager.Error(ex);
            }
        }

        /// <summary>
        /// Handles the login button of the directory server. 
        /// </summary>
        /// <param name="sender">The object where the event handler is attached.</param>
        /// <param name="e">This contains the event data.</param>
        private void Login(object sender, RoutedEventArgs e)
        {
            _traceManager.Verbose(Obnevio.ITrusteeMigration.Properties.Resources.WPF_LfdsConfig_Trace_LoginClicked);
            ClearMessage(messageLabel);
            database.BorderBrush = _defaultBorderBrush;
            loginOrganization.BorderBrush = _defaultBorderBrush;
            userName.BorderBrush = _defaultBorderBrush;
            passWord.BorderBrush = _defaultBorderBrush;
            bool fieldMissing = false;

            // A database counts as given if one is selected or a name is typed, as on a resumed
            // run with only the saved text.
            if (database.SelectedValue == null && string.IsNullOrEmpty(database.Text))
            {
                fieldMissing = true;
                database.BorderBrush = Brushes.Red;
            }

            // With Windows authentication, organization, user name and password are not required.
            // Their values are still passed to Login.
            if (!(useWindowsAuth.IsChecked == true))
            {
                if (string.IsNullOrEmpty(loginOrganization.Text))
                {
                    fieldMissing = true;
                    loginOrganization.BorderBrush = Brushes.Red;
                }

                if (string.IsNullOrEmpty(userName.Text))
                {
                    fieldMissing = true;
                    userName.BorderBrush = Brushes.Red;
                }

                // The password box has no binding, so the password is read from the control here.
                if (string.IsNullOrEmpty(passWord.Password))
                {
                    fieldMissing = true;
                    passWord.BorderBrush = Brushes.Red;
                }
            }
            
            if (fieldMissing)
            {
                _traceManager.Warning(Obnevio.ITrusteeMigration.Properties.Resources.WPF_LfdsConfig_Trace_FailedConnectionMissingInputs);
                DisplayMessage(Obnevio.ITrusteeMigration.Properties.Resources.WPF_LfdsConfig_Trace_RequiredFields_Message, Brushes.Red, messageLabel);
                return;
            }

            loadOrgSpinner.Visibility = Visibility.Visible;
            string[] arguments = new string[5];
            // A selected item is preferred over the typed text.
            arguments[0] = database.SelectedValue?.ToString() ?? database.Text;
            arguments[1] = loginOrganization.Text;
            arguments[2] = userName.Text;
            arguments[3] = passWord.Password;
            arguments[4] = useWindowsAuth.IsChecked.ToString();
            BackgroundWorker worker = new BackgroundWorker();
            worker.RunWorkerCompleted += worker_RunWorkerLoginCompleted;
            worker.DoWork += worker_DoWorkLogin;
            worker.RunWorkerAsync(arguments);
        }

        /// <summary>
        /// Handles DoWork events.
        /// </summary>
        /// <param name="sender">Worker sender.</param>
        /// <param name="e">Worker argument.</param>
        private void worker_DoWorkLogin(object sender, DoWorkEventArgs e)
        {
            try
            {
                string[] args = (string[])e.Argument;
                _lfdsManager.Login(
                    args[0],
                    args[1],
                    args[2],
                    args[3],
                    args[4] == "True");
            } catch (Exception ex)
            {
                //just caching here an work around. The parent will handle the UI object
                throw ex;
            }
        }

        /// <summary>
        /// Runs the worker RunWorkerCompleted.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RunWorkerCompletedEventArgs"/> instance containing the event data.</param>
        private void worker_RunWorkerLoginCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                loadOrgSpinner.Visibility = Visibility.Hidden;
                // The log gets a wrapped exception carrying the login failure message. The user
                // sees the underlying messages.
                Exception exception = new Exception(Obnevio.ITrusteeMigration.Properties.Resources.WPF_LfdsConfig_Login_Exception, e.Error);
                DisplayMessage(e.Error.Message + "\n" + e.Error.InnerException?.Message, Brushes.Red, messageLabel);
                _traceManager.Error(exception);
                return;
            }
            else
            {
                DisplayMessage(Obnevio.ITrusteeMigration.Properties.Resources.WPF_LfdsConfig_Login_Success, Brushes.Green, messageLabel);
                loginOrganization.IsEnabled = false;
                useWindowsAuth.IsEnabled = false;
                userName.IsEnabled = false;
                passWord.IsEnabled = false;
                loginButton.IsEnabled = false;
                connectButton.IsEnabled = false;
                database.IsEnabled = false;
                // On a resumed run the target organization comes from the saved state, so no tree
                // is loaded and Next is enabled right away.
                if (_cacheManager.IsExecutionResumed)
                {
                    _wizardWindow.nextButton.IsEnabled = true;
                }
                else
                {
                    // This replaces the tree bound to the cached organizations with a fresh list
                    // from the server.
                    GetOrganizations();
                }
                loadOrgSpinner.Visibility = Visibility.Hidden;
                orgLoaded.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Raises the SelectedItemChanged event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedPropertyChangedEventArgs{Object}"/> instance containing the event data.</param>
        private void organization_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The cast assumes every tree item is an OrganizationData.
            _lfdsManager.SetOrganizationId(((OrganizationData)organization.SelectedValue).ID);
            // On a resumed run Next is enabled by a successful login instead.
            if (_wizardWindow != null && !_cacheManager.IsExecutionResumed)
            {
                _wizardWindow.nextButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Checks whether to login via the logged in user's windows account.
        /// </summary>
        private void CheckBoxChanged(object sender, RoutedEventArgs e)
        {
            // This is wired to Click because the IsChecked binding is OneWay and does not report
            // user changes.
            if (useWindowsAuth.IsChecked.GetValueOrDefault())
            {
                userName.IsEnabled = false;
                passWord.IsEnabled = false;
                loginOrganization.IsEnabled = false;
            }
            else
            {
                userName.IsEnabled = true;
                passWord.IsEnabled = true;
                loginOrganization.IsEnabled = true;
            }
        }

        /// <summary>
        /// Gets the organizations from the directory server.
        /// </summary>
        private void GetOrganizations()
        {
            ClearMessage(messageLabel);
            try
            {
                _traceManager.Verbose(Obnevio.ITrusteeMigration.Properties.Resources.WPF_LfdsConfig_GettingOrgTree);
                // This runs synchronously on the UI thread. On failure the error is shown and
                // logged, and the login controls stay disabled from the successful login.
                organization.ItemsSource = _lfdsManager.GetOrganizations();
                organization.IsEnabled = true;
                // Shown only once the tree has loaded, so a failure's message is not replaced.
                DisplayMessage(Obnevio.ITrusteeMigration.Properties.Resources.WPF_LfdsConfig_SelectTargetOrg, Brushes.Green, messageLabel);
            }
            catch (Exception ex)
            {
                Exception exception = new Exception(Obnevio.ITrusteeMigration.Properties.Resources.WPF_LfdsConfig_RetrieveOrgs_Exception, ex);
                DisplayMessage(ex.Message + "\n" + ex.InnerException?.Message, Brushes.Red, messageLabel);
                _traceManager.Error(exception);
            }
        }
    }
}
