/*
 * Builds a wizard step where the user enters one or more database connection settings, each as a
 * bordered group of controls created in code and found again by name. Every control in a group
 * shares a numeric suffix, so handlers take the suffix from the sender's name and look up the
 * sibling controls with FindName. When forms sync is already on and configs are cached, the groups
 * are prefilled and locked and the add button is removed. The connect handler tries every group
 * through the migration manager. Only when all of them succeed does it lock the form, enable the
 * wizard's next button and save the configs to the cache.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obnevio.ITrusteeMigration;
using Obnevio.ITrusteeMigration.AppStateManagement;
using FormsMigrationUtility;
using Unity;

namespace Presentation
{
    /// <summary>
    /// Interaction logic for FormsMigrationControl.xaml
    /// </summary>
    public partial class FormsMigrationControl : UserControl
    {
        readonly WizardWindow _wizardWindow;

        private IAccountMigrationManager _migrationManager;

        private readonly IAppStateManager _cacheManager;

        /// <summary>
        /// Suffix of the most recently added group. It starts at 0, so the first group is 1. It
        /// only grows, because deleted groups keep their names registered and reusing a number
        /// would make RegisterName fail on a duplicate name.
        /// </summary>
        int collectionNum;
        List<FormsMigrationUtility.FormsMigrationUtility> formsMigrations;
        
        public FormsMigrationControl(WizardWindow wizardWindow)
        {
            _wizardWindow = wizardWindow;
            formsMigrations = new List<FormsMigrationUtility.FormsMigrationUtility>();
            _migrationManager = App.container.Resolve<IAccountMigrationManager>();
            _cacheManager = App.container.Resolve<IAppStateManager>();
            this.InitializeComponent();
            // One empty group exists before the cache is checked, which is why the loop below adds
            // a group only for the second and later configs.
            this.AddCollection();
            // Prefill happens only when forms sync was already on and at least one config is
            // cached; otherwise the flag is switched on for this run.
            if (this._cacheManager.FormsSync && this._cacheManager.FormsConfigs != null && this._cacheManager.FormsConfigs.Count > 0)
            {

                for (int i = 0; i < this._cacheManager.FormsConfigs.Count; i++)
                {
                    if (i != 0)
                        this.AddCollection();

                    FormsConfig previousConfig = this._cacheManager.FormsConfigs[i];
                    // Here collectionNum equals i + 1, so the third config (i = 2) fills server_3,
                    // dbName_3 and so on.
                    TextBox tb = (TextBox)this.FindName("server_" + collectionNum);
                    tb.Text = previousConfig.serverName;
                    tb.IsEnabled = false;

                    tb = (TextBox)this.FindName("dbName_" + collectionNum);
                    tb.Text = previousConfig.database;
                    tb.IsEnabled = false;

                    CheckBox cb = (CheckBox)this.FindName("useWinCred_" + collectionNum);
                    cb.IsChecked = previousConfig.useWinlogin;
                    cb.IsEnabled = false;

                    tb = (TextBox)this.FindName("username_" + collectionNum);
                    tb.Text = previousConfig.username;
                    tb.IsEnabled = false;
                }

                // Walks backwards so that removing a child doesn't shift the ones still to visit.
                // Only direct children of main are checked, so this removes the add button, while
                // the delete buttons sit inside each group's grid and stay.
                for (int i = main.Children.Count - 1; i >= 0; i--)
                {
                    UIElement element = main.Children[i];
                    if (element.GetType() == typeof(Button))
                    {
                        main.Children.Remove((Button)element);
                    }
                }
            }
            else
            {
                this._cacheManager.FormsSync = true;
            }

            _wizardWindow.nextButton.Visibility = Visibility.Visible;
            // Next stays disabled until a connect attempt succeeds for every group.
            _wizardWindow.nextButton.IsEnabled = false;
            _wizardWindow.nextButton.Click += NextButton_Click;
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // The next button belongs to the wizard window and is shared across steps, so this
            // handler detaches itself before navigating.
            _wizardWindow.nextButton.Click -= NextButton_Click;

            // Go to next step (Forms Migration Progress)
            _wizardWindow.GoToFormsMigrationProgress();
        }

        private void AddCollection()
        {
            // Incrementing first gives every control in the new group the new suffix.
            collectionNum++;
            Border border = new Border();
            border.Margin = new Thickness(5);
            border.Padding = new Thickness(5, 2, 5, 5);
            border.BorderThickness = new Thickness(1);
            border.BorderBrush = Brushes.Black;
            border.CornerRadius = new CornerRadius(3);
            border.Name = "collection_" + collectionNum;
            // Registering the name in this control's namescope is what lets FindName return the
            // element later; setting Name alone doesn't do that for elements created in code.
            this.RegisterName(border.Name, border);

            StackPanel stackPanel = new StackPanel();


            Grid grid = new Grid();
            grid.Height = 17;

            Button btn = new Button();
            btn.Content = "X";
            btn.Width = 17;
            btn.Height = 17;
            btn.Padding = new Thickness(-1);
            btn.HorizontalAlignment = HorizontalAlignment.Right;
            btn.Click += DeleteButton_OnClick;
            btn.Name = "delete" + "_" + collectionNum;
            grid.Children.Add(btn);
            this.RegisterName(btn.Name, btn);
            stackPanel.Children.Add(grid);



            Label l = new Label();
            l.Content = Obnevio.ITrusteeMigration.Properties.Resources.WPF_FormsConfig_ServerLabel;
            TextBox b = new TextBox();
            b.Name = "server" + "_" + collectionNum;
            this.RegisterName(b.Name, b);

            stackPanel.Children.Add(l);
            stackPanel.Children.Add(b);

            l = new Label();
            l.Content = Obnevio.ITrusteeMigration.Properties.Resources.WPF_FormsConfig_DbLabel;
            b = new TextBox();
            b.Name = "dbName" + "_" + collectionNum; ;
            this.RegisterName(b.Name, b);
            stackPanel.Children.Add(l);
            stackPanel.Children.Add(b);

            CheckBox cb = new CheckBox();
            cb.Click += CheckBoxChanged;
            cb.Content = Obnevio.ITrusteeMigration.Properties.Resources.WPF_FormsConfig_UseWinCredLabel;
            cb.Margin = new Thickness(0, 6, 0, 6);
            cb.Name = "useWinCred" + "_" + collectionNum;
            this.RegisterName(cb.Name, cb);
            stackPanel.Children.Add(cb);

            l = new Label();
            l.Content = Obnevio.ITrusteeMigration.Properties.Resources.WPF_FormsConfig_UsernameLabel;
            b = new TextBox();
            b.Name = "username" + "_" + collectionNum; ;
            this.RegisterName(b.Name, b);
            stackPanel.Children.Add(l);
            stackPanel.Children.Add(b);

            l = new Label();
            l.Content = Obnevio.ITrusteeMigration.Properties.Resources.WPF_FormsConfig_PasswordLabel;
            PasswordBox pb = new PasswordBox();
            pb.Name = "password" + "_" + collectionNum;
            this.RegisterName(pb.Name, pb);
            stackPanel.Children.Add(l);
            stackPanel.Children.Add(pb);

            l = new Label();
            l.Name = "MsgLabel" + "_" + collectionNum;
            l.Content = "";
            this.RegisterName(l.Name, l);
            stackPanel.Children.Add(l);

            btn = new Button();
            btn.Content = Obnevio.ITrusteeMigration.Properties.Resources.WPF_FormsConfig_AddDbButtonLabel;
            btn.Click += AddButton_OnClick;
            btn.Width = 100;
            btn.Height = 23;
            cb.Margin = new Thickness(0, 6, 0, 6);
            // The add button is not registered, and it is added to main after the border so it
            // sits below the last group.
            btn.Name = "AddButton";

            border.Child = stackPanel;

            main.Children.Add(border);
            main.Children.Add(btn);
        }

        private void CheckBoxChanged(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            // The part after the underscore identifies the group, for example useWinCred_3 gives
            // 3.
            string collectionNum = cb.Name.Split('_')[1];
            // With Windows credentials the username and password are not needed, so both fields
            // are disabled while the box is checked.
            if (cb.IsChecked.Value)
            {
                TextBox tb = (TextBox)this.FindName("username_" + collectionNum);
                tb.IsEnabled = false;

                PasswordBox pb = (PasswordBox)this.FindName("password_" + collectionNum);
                pb.IsEnabled = false;
            }
            else
            {
                TextBox tb = (TextBox)this.FindName("username_" + collectionNum);
                tb.IsEnabled = true;

                PasswordBox pb = (PasswordBox)this.FindName("password_" + collectionNum);
                pb.IsEnabled = true;
            }
        }

        private void AddButton_OnClick(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            btn.Visibility = Visibility.Hidden;
            // Removing the clicked button before AddCollection appends a new one keeps a single
            // add button at the bottom.
            main.Children.Remove(btn);
            this.AddCollection();
        }

        private void DeleteButton_OnClick(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            string collectionNum = btn.Name.Split('_')[1];
            Border bor = (Border)this.FindName("collection_" + (collectionNum).ToString());
            // Only the border leaves the tree; its names stay registered and collectionNum is not
            // lowered.
            main.Children.Remove(bor);
        }

        private void ConnectButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Both flags are needed: when every group has been deleted the loop runs for none, and
            // allConnected alone would still be true.
            bool hasConnectedAtLeastOnce = false;
            bool allConnected = true;
            foreach (object element in main.Children)
            {
                if (element.GetType() == typeof(Border))
                {
                    Border bor = (Border)element;
                    // Resets any red highlight left by an earlier attempt before this one.
                    bor.BorderThickness = new Thickness(1);
                    bor.BorderBrush = Brushes.Black;
                    FormsConfig config = new FormsConfig();
                    string collectionNum = bor.Name.Split('_')[1];

                    TextBox tb = (TextBox)this.FindName("server_" + collectionNum);
                    config.serverName = tb.Text;

                    tb = (TextBox)this.FindName("dbName_" + collectionNum);
                    config.database = tb.Text;

                    CheckBox cb = (CheckBox)this.FindName("useWinCred_" + collectionNum);
                    config.useWinlogin = cb.IsChecked.Value;

                    tb = (TextBox)this.FindName("username_" + collectionNum);
                    config.username = tb.Text;

                    PasswordBox pb = (PasswordBox)this.FindName("password_" + collectionNum);
                    // The password is kept out of the config and passed separately to
                    // FormsConnection.
                    string password = pb.Password;

                    Label l = (Label)this.FindName("MsgLabel_" + collectionNum);

                    try
                    {
                        _migrationManager.FormsConnection(config, password);
                        hasConnectedAtLeastOnce = true;
                        DisplayMessage(Obnevio.ITrusteeMigration.Properties.Resources.WPF_FormsConfig_Conn_Success, Brushes.Green, l);

                    }
                    catch (Exception exception)
                    {
                        allConnected = false;
                        bor.BorderThickness = new Thickness(2);
                        bor.BorderBrush = Brushes.Red;
                        // When there is no inner exception, the second line of the message is
                        // empty.
                        DisplayMessage(exception.Message + "\n" + exception.InnerException?.Message, Brushes.Red, l);
                    }
                }
            }

            // For example, with two groups where the second throws, allConnected is false and next
            // stays disabled; the user can correct that group and connect again.
            if (hasConnectedAtLeastOnce && allConnected)
            {
                foreach (UIElement element in main.Children)
                {
                    Button btn = element as Button;
                    if (btn != null)
                    {
                        btn.IsEnabled = false;
                    }

                    Border bor = element as Border;
                    if (bor != null)
                    {
                        bor.IsEnabled = false;
                    }
                }
                connect.IsEnabled = false;
                _wizardWindow.nextButton.IsEnabled = true;
                // Configs are saved to the cache only after every group connected in this pass.
                _migrationManager.saveConfigsToCache();
            }
        }

        /// <summary>
        /// Sets the text and colour and makes the label visible; the connect handler uses it for
        /// both success and failure messages.
        /// </summary>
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
