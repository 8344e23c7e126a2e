/*
 * Provides an in-place rename editor for a file name that switches between display and editing
 * through IsEditing. StartEditing remembers the current name. Enter or loss of focus commits,
 * raising RenameRequested with the old and new names only when the trimmed text is non-empty and
 * differs. Escape restores the remembered name and raises RenameCancelled. When the edit text box
 * becomes visible, it takes focus and selects all of its text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.DiskStat.WinApp.UI.Controls
{
    /// <summary>
    /// Interaction logic for FileNameControl.xaml
    /// </summary>
    public partial class FileNameControl : UserControl
    {
        /// <summary>
        /// Event that is raised when the user attempts to rename the file.
        /// </summary>
        public event EventHandler<RenameRequestedEventArgs>? RenameRequested;

        /// <summary>
        /// Event that is raised when the user escapes the control.
        /// </summary>
        public event EventHandler? RenameCancelled;

        // Dependency property for FileName
        public static readonly DependencyProperty FileNameProperty =
            DependencyProperty.Register("FileName", typeof(string), typeof(FileNameControl));

        public string FileName
        {
            get { return (string)GetValue(FileNameProperty); }
            set { SetValue(FileNameProperty, value); }
        }

        // Dependency property for IsEditing
        public static readonly DependencyProperty IsEditingProperty =
            DependencyProperty.Register("IsEditing", typeof(bool), typeof(FileNameControl), new PropertyMetadata(false));

        public bool IsEditing
        {
            get { return (bool)GetValue(IsEditingProperty); }
            set { SetValue(IsEditingProperty, value); }
        }

        /// <summary>
        /// Name captured by StartEditing, used both to restore FileName on cancel and as the old
        /// name in RenameRequested.
        /// </summary>
        string OriginalFileName = string.Empty;

        public FileNameControl()
        {
            InitializeComponent();
        }

        public void StartEditing()
        {
            // Prevents a repeated call during editing from overwriting the saved name.
            if (IsEditing == false)
            {             
                OriginalFileName = FileName;
                IsEditing = true;
            }
        }

        public void CancelEditing()
        {
            if (IsEditing == true)
            {
                // Puts back the name saved at StartEditing, undoing whatever was typed.
                FileName = OriginalFileName;
                IsEditing = false;

                RenameCancelled?.Invoke(this, EventArgs.Empty);
            }
        }

        private void CommitEditing()
        {
            if (IsEditing == true)
            {
                // Raise the RenameRequested event            
                string newFileName = EditTextBox.Text?.TrimEnd(' ') ?? string.Empty;

                // Do not raise if there hasn't been any changes
                if (newFileName != OriginalFileName && string.IsNullOrEmpty(newFileName) == false)
                {
                    // Only trailing spaces are trimmed, so "report.txt  " equal to an original
                    // "report.txt" raises nothing, while leading spaces still count as a change.
                    RenameRequested?.Invoke(this, new RenameRequestedEventArgs(OriginalFileName, newFileName));
                }
            
                // Editing ends whether or not the event fired; an empty entry is simply dropped,
                // and unlike CancelEditing, FileName is not restored here.
                IsEditing = false;
            }
        }

        private void EditTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Raise the RenameRequested event
                CommitEditing();

                // Marking the key handled stops Enter from reaching other handlers.
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CancelEditing();

                e.Handled = true;
            }
        }

        private void EditTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // After Escape, IsEditing is already false, so a following loss of focus commits
            // nothing.
            CommitEditing();
        }

        private void EditTextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Focusing and selecting all lets typing replace the whole name at once.
            if (EditTextBox.IsVisible == true)
            {
                // Override focus
                EditTextBox.Focus();

                EditTextBox.SelectAll();
            }
        }
    }
}
