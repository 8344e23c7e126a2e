/*
 * Lets the user edit an existing file category or define a new custom one, working on a clone so
 * the original stays untouched until OK. The extension, file and path text boxes are filled when
 * the window loads and copied back into the view model only when OK is clicked. The callback then
 * receives the original category, which is null when adding, along with the edited copy. Every
 * edit to the name or extensions re-evaluates whether OK is enabled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.DiskCommander.LibEngine.DataStructures;
using MelsaRa.DiskStat.WinApp.ViewModels;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.License.RegWizardLib.UIElements;

namespace MelsaRa.DiskStat.WinApp.Dialogs
{
    /// <summary>
    /// Interaction logic for FileGroupDialog.xaml
    /// </summary>
    public partial class FileGroupDialog : Window
    {
        /// <summary>
        /// Stays null in add mode, which lets the callback tell an add from an edit.
        /// </summary>
        FileCategory OriginalFileGroup;
        FileCategory NewFileGroup;

        public Action<FileCategory, FileCategory> UpdateFuncCallback { get; set; }   // Call this function if dialog is closed with OK

        FileCategoryVM FileGroupVM { get; set; }

        public FileGroupDialog(FileCategory fileGroup=null)
        {
            Init(fileGroup);
        }

        void Init(FileCategory fileGroup)
        {
            InitializeComponent();

            this.CenterWindow();

            if (fileGroup != null)
            {
                OriginalFileGroup = fileGroup;
                // Edits go to this copy, so cancelling leaves the caller's category unchanged.
                NewFileGroup = fileGroup.Clone() as FileCategory;
                Title = Properties.Resources.FileGroupDialog_Title_Edit;

            }
            else
            {
                OriginalFileGroup = null;
                NewFileGroup = new FileCategory(FileCategory.CategoryType.Custom);
                Title = Properties.Resources.FileGroupDialog_Title_Add;
            }

            FileGroupVM = new(NewFileGroup);

            // Pasting does not raise PreviewTextInput, so paste commands on the extensions box are
            // caught here to refresh the OK button as well.
            CommandManager.AddPreviewExecutedHandler(Extensions, FileExtensions_OnPreviewExecuted);

            UpdateButtons();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = FileGroupVM;
            // These boxes are filled by hand rather than through bindings, and OK_Click writes
            // them back the same way.
            Extensions.Text = FileGroupVM?.Extensions;
            Files.Text = FileGroupVM?.FilesWithNL;
            Paths.Text = FileGroupVM?.PathsWithNL;

            // Only custom categories may be renamed. For built-in ones the name is locked, a
            // read-only hint is shown, and focus starts in the extensions box.
            if (FileGroupVM?.FileType == FileCategory.CategoryType.Custom)
            {
                FileGroupDialog_Name_ReadOnly.Visibility = Visibility.Collapsed;
                FocusManager.SetFocusedElement(FocusManager.GetFocusScope(FileGroupDialog_Name), FileGroupDialog_Name);
            }
            else
            {
                FileGroupDialog_Name_ReadOnly.Visibility = Visibility.Visible;
                FileGroupDialog_Name.IsReadOnly = true;

                FocusManager.SetFocusedElement(FocusManager.GetFocusScope(Extensions), Extensions);
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;

            if (FileGroupVM != null)
            {
                FileGroupVM.Extensions = Extensions.Text;
                FileGroupVM.Paths = Paths.Text;
                FileGroupVM.Files = Files.Text;
            }

            // Runs only on OK; Close_Click never invokes the callback.
            UpdateFuncCallback?.Invoke(OriginalFileGroup, NewFileGroup);

            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void FileExtensions_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true discards typed characters that the view model rejects for
            // the extensions list.
            e.Handled = !FileCategoryVM.IsTextAllowedInFileExtensions(e.Text);
            UpdateButtons();
        }

        private void FileExtensions_OnPreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command == ApplicationCommands.Paste)
            {
                UpdateButtons();
            }
        }

        private void FileExtensions_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            // TextChanged handlers can fire while InitializeComponent is still loading the XAML,
            // before the OK button has been assigned.
            if (OK == null)
                return;

            // OK requires both an acceptable extensions text and a non-empty name.
            OK.IsEnabled = FileCategoryVM.IsTextAllowedInFileExtensions(Extensions.Text) && FileGroupDialog_Name.Text.Length > 0;
        }

        private void FileGroupDialog_Name_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateButtons();
        }
    }
}
