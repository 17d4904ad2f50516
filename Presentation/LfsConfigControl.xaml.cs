/*
 * Repository connection step of the wizard: read-only properties feed the bindings from the saved
 * or empty LfsConfig, Connect validates the controls and builds a fresh LfsConfig on the UI
 * thread, a BackgroundWorker hands it to ILfsManager.Connect, and the completed handler reports
 * the outcome, stores the config in the state manager unless the run is resumed, and enables Next.
 * The control borrows the wizard's shared Next button, so it attaches its handler in the
 * constructor and removes it on the click before moving on to the directory server step.
 */
namespace Presentation
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using Unity;
    using Obnevio.ITrusteeMigration;
    using Obnevio.ITrusteeMigration.AppStateManagement;
    using Obnevio.ITrusteeMigration.LfsManagement;

    /// <summary>
    /// Repository server configuration screen data binding and functions.
    /// </summary>
    /// <seealso cref="System.Windows.Controls.UserControl"/>
    public partial class LfsConfigControl : UserControl
    {
        private readonly WizardWindow _wizardWindow;

        private readonly ILfsManager _lfsManager;

        private readonly IAppStateManager _cacheManager;

        private readonly ITraceManager _traceManager;

        private readonly Brush _defaultBorderBrush;

        /// <summary>
        /// The saved settings on a resumed run, else empty ones.
        /// </summary>
        private readonly LfsConfig _lfsSettings;

        /// <summary>
        /// Gets the index of the database type: 0 for SQL Server, 1 for Oracle.
        /// </summary>
        public int DbTypeIndex
        {
            get
            {
                // The bindings are OneWay; Connect reads the controls directly.
                return (int)_lfsSettings.LfsDbType;
            }
        }

        public string Server
        {
            get
            {
                return _lfsSettings.ServerName;
            }
        }

        public string Database
        {
            get
            {
                return _lfsSettings.DatabaseName;
            }
        }

        public string Port
        {
            get
            {
                // Null when no port was saved, so the port box starts empty; a saved port of 1234
                // shows as "1234".
                return _lfsSettings.PortNumber?.ToString();
            }
        }

        public bool UseWindowsAuth
        {
            get
            {
                return _lfsSettings.UseWindowsAuth;
            }
        }

        public string Username
        {
            get
            {
                return _lfsSettings.Username;
            }
        }

        /// <summary>
        /// LfsConfigControl constructor.
        /// </summary>
        /// <param name="wizardWindow">WizardWindow object.</param>
        public LfsConfigControl(WizardWindow wizardWindow)
        {
            _wizardWindow = wizardWindow;
            _lfsManager = App.container.Resolve<ILfsManager>();
            _traceManager = App.container.Resolve<ITraceManager>();
            _cacheManager = App.container.Resolve<IAppStateManager>();
            // With no saved config, the empty one gives every bound property its default, such as
            // index 0 (SQL Server) and empty text.
            _lfsSettings = _cacheManager.LfsConfig ?? new LfsConfig();
            // Creates the named controls, so it must run before the lines below that touch dbType,
            // passWord and the other fields.
            InitializeComponent();
            // The control is its own binding source, so the XAML reads the properties above.
            this.DataContext = this;

            // On a resumed run the saved settings are locked. The password is never saved, so it
            // stays enabled unless Windows authentication is used.
            if (_cacheManager.IsExecutionResumed)
            {
                this.dbType.IsEnabled = false;
                this.server.IsEnabled = false;
                this.database.IsEnabled = false;
                this.port.IsEnabled = false;
                this.useWindowsAuth.IsEnabled = false;
                this.userName.IsEnabled = false;
                this.passWord.IsEnabled = !_lfsSettings.UseWindowsAuth;
            }

            // Next is visible but disabled until Connect succeeds.
            _wizardWindow.nextButton.Visibility = Visibility.Visible;
            _wizardWindow.nextButton.IsEnabled = false;
            ClearMessage(messageLabel);
            // NextButton_Click detaches this handler from the shared wizard button.
            _wizardWindow.nextButton.Click += NextButton_Click;
            // Captured after InitializeComponent, so it is the brush the XAML gave the password
            // box; Connect puts it back on every field before validating again.
            _defaultBorderBrush = passWord.BorderBrush;
        }

        void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Detaching first means that once this step is left, clicks on the shared button no
            // longer reach this control.
            _wizardWindow.nextButton.Click -= NextButton_Click;
            _wizardWindow.GoToLfdsConfig();
        }

        /// <summary>
        /// Connect and the completed handler pass red for failures and green for success.
        /// </summary>
        private void DisplayMessage(string text, Brush brush, Label label)
        {
            label.Content = text;
            label.Foreground = brush;
            label.Visibility = Visibility.Visible;
        }

        private void ClearMessage(Label label)
        {
            // Hidden rather than Collapsed keeps the label's space in the layout, so the form
            // doesn't shift when a message appears.
            label.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Checks the fields, then connects to the repository database in the background.
        /// </summary>
        private void Connect(object sender, RoutedEventArgs e)
        {
            _traceManager.Verbose(Obnevio.ITrusteeMigration.Properties.Resources.WPF_LfsConfig_Trace_ConnectClicked);
            // Clears the previous attempt's message and red borders, so only this attempt's
            // problems are marked.
            ClearMessage(messageLabel);
            server.BorderBrush = _defaultBorderBrush;
            database.BorderBrush = _defaultBorderBrush;
            port.BorderBrush = _defaultBorderBrush;
            userName.BorderBrush = _defaultBorderBrush;
            passWord.BorderBrush = _defaultBorderBrush;
            // Every empty required field is marked rather than stopping at the first, so all of
            // them turn red at once.
            bool fieldMissing = false;
            // IsChecked is a bool?, so comparing with true treats an indeterminate box as
            // unchecked.
            bool useWinAuth = useWindowsAuth.IsChecked == true;
            // Relies on the ComboBox item order matching LfsDbType: index 1 is Oracle, and any
            // other index is treated as SQL Server.
            bool isOracle = dbType.SelectedIndex == (int)LfsDbType.Oracle;

            if (string.IsNullOrEmpty(server.Text))
            {
                fieldMissing = true;
                server.BorderBrush = Brushes.Red;
            }

            if (string.IsNullOrEmpty(database.Text))
            {
                fieldMissing = true;
                database.BorderBrush = Brushes.Red;
            }

            // With Windows authentication, user name and password are not required.
            if (!useWinAuth)
            {
                if (string.IsNullOrEmpty(userName.Text))
                {
                    fieldMissing = true;
                    userName.BorderBrush = Brushes.Red;
                }

                if (string.IsNullOrEmpty(passWord.Password))
                {
                    fieldMissing = true;
                    passWord.BorderBrush = Brushes.Red;
                }
            }

            // The port is optional and only used for Oracle.
            int portNumber = 0;
            // Port text is ignored for SQL Server even when it isn't a number; "abc" passes with
            // SQL Server but fails with Oracle.
            bool hasPort = isOracle && !string.IsNullOrEmpty(port.Text);
            // portNumber stays 0 when there is no port, but hasPort is then false and PortNumber
            // becomes null below.
            bool portInvalid = hasPort && !int.TryParse(port.Text, out portNumber);
            if (portInvalid)
            {
                port.BorderBrush = Brushes.Red;
            }

            if (fieldMissing || portInvalid)
            {
                _traceManager.Warning(Obnevio.ITrusteeMigration.Properties.Resources.WPF_LfsConfig_Trace_MissingInputs);
                // A missing field outranks a bad port: with both, only the required-fields message
                // shows, though both kinds of border are red.
                DisplayMessage(fieldMissing ? Obnevio.ITrusteeMigration.Properties.Resources.WPF_LfsConfig_RequiredFields_Message
                                            : Obnevio.ITrusteeMigration.Properties.Resources.WPF_LfsConfig_InvalidPort_Message,
                    Brushes.Red, messageLabel);
                return;
            }

            // Values are read on the UI thread because the worker thread cannot touch controls.
            var config = new LfsConfig
            {
                LfsDbType = isOracle ? LfsDbType.Oracle : LfsDbType.SqlServer,
                ServerName = server.Text,
                DatabaseName = database.Text,
                PortNumber = hasPort ? portNumber : (int?)null,
                UseWindowsAuth = useWinAuth,
                Username = useWinAuth ? null : userName.Text,
                Password = useWinAuth ? null : passWord.Password,
            };
            // Disabling Connect keeps a second worker from starting while this one runs; the
            // completed handler enables it again.
            connectButton.IsEnabled = false;
            connectSpinner.Visibility = Visibility.Visible;
            BackgroundWorker worker = new BackgroundWorker();
            worker.RunWorkerCompleted += worker_RunWorkerConnectCompleted;
            worker.DoWork += worker_DoWorkConnect;
            // The config travels as the worker argument and comes back as e.Result, so the config
            // that gets stored is the one that connected, not whatever the controls hold later.
            worker.RunWorkerAsync(config);
        }

        /// <summary>
        /// This function runs in a background thread; an exception reaches the completed handler
        /// as e.Error.
        /// </summary>
        void worker_DoWorkConnect(object sender, DoWorkEventArgs e)
        {
            _lfsManager.Connect((LfsConfig)e.Argument);
            // Handing the argument back lets the completed handler, which runs on the UI thread,
            // store that same config.
            e.Result = e.Argument;
        }

        private void worker_RunWorkerConnectCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Spinner and button are reset first, so they recover on failure as well as on
            // success.
            connectSpinner.Visibility = Visibility.Hidden;
            connectButton.IsEnabled = true;
            if (e.Error != null)
            {
                // Shows the outer message and, on a second line, the inner one; with no inner
                // exception the second line is empty.
                DisplayMessage(e.Error.Message + "\n" + e.Error.InnerException?.Message, Brushes.Red, messageLabel);
                // Wraps the failure so the log gets this step's message with the original
                // exception inside.
                _traceManager.Error(new Exception(Obnevio.ITrusteeMigration.Properties.Resources.WPF_LfsConfig_Connect_Exception, e.Error));
                return;
            }

            DisplayMessage(Obnevio.ITrusteeMigration.Properties.Resources.WPF_LfsConfig_Connect_Success, Brushes.Green, messageLabel);
            // A resumed run keeps the saved settings.
            if (!_cacheManager.IsExecutionResumed)
            {
                // The password inside this config stays out of the state file, since LfsConfig
                // marks it JsonIgnore.
                _cacheManager.LfsConfig = (LfsConfig)e.Result;
            }
            // Next is enabled only here, after a successful connection.
            _wizardWindow.nextButton.IsEnabled = true;
        }

        private void CheckBoxChanged(object sender, RoutedEventArgs e)
        {
            // GetValueOrDefault treats an indeterminate box as unchecked, so user name and
            // password become editable.
            bool useWinAuth = useWindowsAuth.IsChecked.GetValueOrDefault();
            userName.IsEnabled = !useWinAuth;
            passWord.IsEnabled = !useWinAuth;
        }
    }
}
