/*
 * Shows a modal window whose message can be selected and copied. Each Show call builds a new
 * window, blocks until it closes, and returns No however the window was closed.
 */
using System.Windows;
using System.Windows.Controls;

namespace Presentation
{
    /// <summary>
    /// Interaction logic for CopyableMessageBox.xaml
    /// </summary>
    public partial class CopyableMessageBox : Window
    {
        private static CopyableMessageBox _messageBox;

        private CopyableMessageBox()
        {
            InitializeComponent();
        }
        public static MessageBoxResult Show(string msg, string caption)
        {
            _messageBox = new CopyableMessageBox();
            _messageBox.message.Text = msg;
            _messageBox.Title = caption;
            _messageBox.ShowDialog();

            return MessageBoxResult.No;
        }
    }
}
