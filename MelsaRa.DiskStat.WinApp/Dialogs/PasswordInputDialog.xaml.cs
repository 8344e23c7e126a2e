using System.IO;
using System.Security;
using System.Windows;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.DiskStat.WinApp.Dialogs
{
    public partial class PasswordInputDialog : Window
    {
        /// <summary>
        /// Stays null until OK is pressed. After Cancel it is disposed and reset, so Password
        /// returns null.
        /// </summary>
        private SecureString? _password;
        private readonly string _fileName;

        public SecureString? Password
        {
            get
            {
                // Return a copy so caller owns the lifetime and the dialog
                // disposing its own copy doesn't invalidate what we hand out.
                return _password?.Copy();
            }
        }

        public PasswordInputDialog(string fileName)
        {
            InitializeComponent();
            _fileName = fileName;

            // Set file name (not full path for security)
            FileNameText.Text = Path.GetFileName(fileName);

            WindowEx.CenterWindow(this);
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Store the entered password as SecureString
            _password = PasswordBox.SecurePassword.Copy();

            // The copy is taken before Close, while the PasswordBox still holds the entered text.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Clear the PasswordBox and dispose the captured SecureString
            // (if any) so it doesn't linger past the dialog's lifetime.
            PasswordBox.Clear();
            // Reset to null after disposing, so the getter never calls Copy on a disposed
            // instance.
            _password?.Dispose();
            _password = null;

            DialogResult = false;
            Close();
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Enable OK button only if password is not empty
            OKButton.IsEnabled = PasswordBox.SecurePassword.Length > 0;
        }
    }
}
