/*
 * Shows a message with a "do not show again" checkbox. The caller sets Message before showing the
 * dialog and reads IsDoNotShowAgainChecked after it closes.
 */
using System.Windows;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.DiskCommander.WinApp.Dialogs
{
    /// <summary>
    /// Interaktionslogik für DoNotShowAgainDialog.xaml
    /// </summary>
    public partial class DoNotShowAgainDialog : Window
    {
        public DoNotShowAgainDialog()
        {
            InitializeComponent();
            WindowEx.CenterWindow(this);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        public string Message
        {
            get => this.MessageText.Text;
            set => this.MessageText.Text = value;
        }

        /// <summary>
        /// An unchecked or indeterminate (null) checkbox reads as false.
        /// </summary>
        public bool IsDoNotShowAgainChecked => this.DoNotShowAgain.IsChecked.GetValueOrDefault();
    }
}
