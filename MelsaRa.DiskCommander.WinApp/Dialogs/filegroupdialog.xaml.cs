
/*
 * Shows a modal dialog for adding or editing a file category. A given category is cloned and the
 * clone is edited through a view model; with no category, a new custom category is created
 * instead. The text boxes are filled from the view model when the window loads and written back
 * only on OK. UpdateFuncCallback then receives the original (null when adding) and the edited
 * copy. Each change to the name or extension text re-evaluates whether OK is enabled.
 */
using Microsoft.Win32;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskCommander.WinApp.ViewModels;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.DiskCommander.WinApp.Properties;

namespace MelsaRa.DiskCommander.WinApp.Dialogs
{
    /// <summary>
    /// Interaction logic for FileGroupDialog.xaml
    /// </summary>
    public partial class FileGroupDialog : Window
    {
        /// <summary>
        /// Invoked on OK with the original category, or null when adding, followed by the edited
        /// copy.
        /// </summary>
        public Action<FileCategory, FileCategory> UpdateFuncCallback { get; set; }

        FileCategory OriginalFileGroup;
        FileCategory NewFileGroup;

        private FileCategoryVM FileGroupVM { get; set; }



        public FileGroupDialog(FileCategory? fileGroup = null)
        {
            Init(fileGroup);
        }

        private void Init(FileCategory? fileGroup)
        {
            InitializeComponent();
            WindowEx.CenterWindow(this);

            if(fileGroup != null)
            {
                this.OriginalFileGroup = fileGroup;
                // Edits go to a clone, so the passed-in category stays untouched while the dialog
                // is open, and both objects reach the callback.
                this.NewFileGroup = fileGroup.Clone() as FileCategory;
                this.Title = Properties.Resources.FileGroupDialog_Title_Edit;
            }
            else
            {
                this.OriginalFileGroup = null;
                this.NewFileGroup = new FileCategory(FileCategory.CategoryType.Custom);
                this.Title = Properties.Resources.FileGroupDialog_Title_Add;
            }

            FileGroupVM = new FileCategoryVM(NewFileGroup);

            //// To be notified when text is pasted into Extensions textbox
            CommandManager.AddPreviewExecutedHandler(this.Extensions, FileExtensions_OnPreviewExecuted);

            UpdateButtons();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = FileGroupVM;

            this.Extensions.Text = FileGroupVM?.Extensions;
            this.Files.Text = FileGroupVM?.FilesWithNL;
            this.Paths.Text = FileGroupVM?.PathsWithNL;
            // Only custom categories have an editable name; for other types the name box is
            // read-only and focus starts on the extensions instead.
            if (FileGroupVM?.FileType == FileCategory.CategoryType.Custom)
            {
                this.FileGroupDialog_Name_ReadOnly.Visibility = Visibility.Collapsed;
                FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this.FileGroupDialog_Name), this.FileGroupDialog_Name);
            }
            else
            {
                this.FileGroupDialog_Name_ReadOnly.Visibility = Visibility.Visible;
                this.FileGroupDialog_Name.IsReadOnly = true;
                FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this.Extensions), this.Extensions);
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;

            if(FileGroupVM != null)
            {
                // Copies the box text into the view model, which wraps NewFileGroup, so the
                // callback sees the edits.
                FileGroupVM.Extensions = this.Extensions.Text;
                FileGroupVM.Paths = this.Paths.Text;
                FileGroupVM.Files = this.Files.Text;
            }

            UpdateFuncCallback?.Invoke(OriginalFileGroup, NewFileGroup);

            this.Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        private void FileExtensions_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true drops typed characters the view model rejects. This runs
            // before the text is inserted, so UpdateButtons here still sees the old text.
            e.Handled = !FileCategoryVM.IsTextAllowedInFileExtensions(e.Text);
            UpdateButtons();
        }

        private void FileExtensions_OnPreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Pasted text does not pass through PreviewTextInput, so it is judged only by the
            // whole-text check in UpdateButtons; this call runs before the paste is applied.
            if (e.Command == ApplicationCommands.Paste)
            {
                UpdateButtons();
            }
        }

        private void FileExtensions_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            // OK needs a non-empty name and extension text the view model accepts as a whole. The
            // null check makes calls that arrive before the OK field is set do nothing.
            if (OK != null)
            {
                OK.IsEnabled = FileCategoryVM.IsTextAllowedInFileExtensions(this.Extensions.Text) && FileGroupDialog_Name.Text.Length > 0;
            }
        }

        private void FileGroupDialog_Name_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateButtons();
        }
    }
}
