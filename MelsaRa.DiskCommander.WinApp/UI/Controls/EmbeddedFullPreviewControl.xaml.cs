using MelsaRa.DiskCommander.LibUI.UI.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using MelsaRa.DiskCommander.WinApp.Logic.RemoteStorage;
using MelsaRa.Shared.FileSystem;

namespace MelsaRa.DiskCommander.WinApp.UI.Controls
{
    /// <summary>
    /// Interaction logic for EmbeddedFullPreviewControl.xaml
    /// </summary>
    public partial class EmbeddedFullPreviewControl : UserControl
    {
        /// <summary>
        /// Raised by the close button and by Escape; the control does not remove itself, the
        /// subscriber decides what closing means.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// Holds only entries that are files; folders are dropped in LoadFiles, so every index here
        /// can be previewed or shown as unsupported.
        /// </summary>
        private List<FileObject> _files = new List<FileObject>();
        private int _currentIndex = 0;

        /// <summary>
        /// A remote file has no local copy: files larger than this are not downloaded
        /// just to be previewed.
        /// </summary>
        private const long RemotePreviewMaxBytes = 20L * 1024 * 1024;

        /// <summary>Cancels a remote preview that is still downloading.</summary>
        private System.Threading.CancellationTokenSource _remotePreview;

        /// <summary>
        /// The temporary subfolder a remote preview file was downloaded into.
        /// Disposed of when the preview moves on.
        /// </summary>
        private string _remotePreviewFolder;

        /// <summary>
        /// The control is made focusable and takes keyboard focus once loaded, so Left, Right and
        /// Escape work without the user clicking into it first.
        /// </summary>
        public EmbeddedFullPreviewControl()
        {
            InitializeComponent();

            Loaded += (s, e) =>
            {
                Focus();
                Keyboard.Focus(this);
            };

            KeyDown += EmbeddedFullPreviewControl_KeyDown;
            this.Focusable = true;
        }

        /// <summary>
        /// A null sequence gives an empty list. The start index is clamped into range: with 5
        /// files, 9 becomes 4 and -3 becomes 0. With no files, Min gives -1 and Max lifts it to 0,
        /// and UpdatePreview then shows the no-files message.
        /// </summary>
        public void LoadFiles(IEnumerable<FileObject> files, int startIndex = 0)
        {
            _files = files?.Where(f => f.IsFile)?.ToList() ?? new List<FileObject>();
            _currentIndex = Math.Max(0, Math.Min(startIndex, _files.Count - 1));
            
            UpdatePreview();
            UpdateNavigationButtons();
        }

        private void UpdatePreview()
        {
            // Covers the empty list as well as an index left at 0 when there is nothing to show.
            if (_files.Count == 0 || _currentIndex < 0 || _currentIndex >= _files.Count)
            {
                ShowUnsupportedMessage(Properties.Resources.EmbeddedPreview_NoFiles_Title,
                                     Properties.Resources.EmbeddedPreview_NoFiles_Message);
                return;
            }

            var currentFile = _files[_currentIndex];
            
            // Update header
            FileName.Text = currentFile.Name;
            FileIcon.Source = currentFile.IconPath;
            FilePosition.Text = string.Format(Properties.Resources.EmbeddedPreview_FilePosition, _currentIndex + 1, _files.Count);

            // Update info panel
            FileTypeText.Text = currentFile.FileTypeName ?? Properties.Resources.EmbeddedPreview_FileType;
            // A file with no known size shows an empty field rather than stale text from the
            // previous file.
            FileSizeText.Text = currentFile.PrettySize ?? "";

            // A remote file has no local copy, so the preview control cannot open it -
            // it is downloaded first (see PreviewRemote).
            if (currentFile.IsRemote)
            {
                PreviewRemote(currentFile);
                return;
            }

            // A remote preview still downloading must not replace this file when it finishes.
            _remotePreview?.Cancel();
            _remotePreview = null;

            // Load the file in the preview control
            try
            {
                // A file the preview control cannot open throws, and the exception message is
                // shown in place of the preview rather than escaping.
                FilePreviewControl.LoadFile(currentFile.FullName);
                FilePreviewControl.Visibility = Visibility.Visible;
                UnsupportedFileMessage.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                ShowUnsupportedMessage(Properties.Resources.EmbeddedPreview_ErrorLoading_Title,
                                     string.Format(Properties.Resources.EmbeddedPreview_ErrorLoading_Message, ex.Message),
                                     currentFile.Name);
            }
        }

        /// <summary>
        /// Downloads a remote file into a temporary folder and then shows it. Only the file
        /// itself is downloaded - never neighbouring files.
        /// </summary>
        private async void PreviewRemote(FileObject file)
        {
            _remotePreview?.Cancel();
            _remotePreview = null;

            // An archived object has no readable contents at all, so downloading it
            // would only fail.
            if (file.IsRemoteArchived)
            {
                ShowUnsupportedMessage(Properties.Resources.RemoteEdit_Preview_Title,
                                     Properties.Resources.RemoteArchive_Preview,
                                     file.Name);
                return;
            }

            // The size limit is checked before any connection lookup, so an oversized file never
            // starts a download.
            if (file.Size > RemotePreviewMaxBytes)
            {
                ShowUnsupportedMessage(Properties.Resources.RemoteEdit_Preview_Title,
                                     Properties.Resources.RemoteEdit_Preview_TooLarge,
                                     file.Name);
                return;
            }

            // When no connection can be found, the previous message or preview stays as it is.
            if (!RemoteConnection.TryGetLocation(file.AnchorObject, out var connection, out var remotePath))
                return;

            // Stored before the await; a later navigation cancels it or replaces it, and both
            // conditions are tested after the download.
            var cancellation = new System.Threading.CancellationTokenSource();
            _remotePreview = cancellation;

            ShowUnsupportedMessage(Properties.Resources.RemoteEdit_Preview_Title,
                                 Properties.Resources.RemoteEdit_Preview_Loading,
                                 file.Name);

            // A new temporary folder for every preview; when the preview moves on, the
            // previous one is removed with everything in it.
            string folder = System.IO.Path.Combine(RemoteFileEditor.Root, "preview", Guid.NewGuid().ToString("N").Substring(0, 8));
            // A file with no name gives the folder itself as the target path.
            string localPath = System.IO.Path.Combine(folder, file.Name ?? string.Empty);

            try
            {
                await RemoteFileEditor.DownloadAsync(connection, remotePath, localPath, null, cancellation.Token);
            }
            catch (Exception ex)
            {
                // A download that failed or was cancelled (e.g. the preview moved on) leaves
                // nothing behind either.
                if (_remotePreview == cancellation && !cancellation.IsCancellationRequested)
                {
                    ShowUnsupportedMessage(Properties.Resources.EmbeddedPreview_ErrorLoading_Title,
                                         RemoteStorageAccess.MessageOf(ex, file.RemoteStorageConnection?.IsS3 == true),
                                         file.Name);
                }
                RemoveFolder(folder);
                return;
            }
                

            // The user may have moved on while the file was downloading.
            if (_remotePreview != cancellation || cancellation.IsCancellationRequested)
            {
                RemoveFolder(folder);
                return;
            }

            // Only the preview that is actually shown keeps its download: the previously
            // shown one goes.
            if (_remotePreviewFolder != null)
                RemoveFolder(_remotePreviewFolder);
            _remotePreviewFolder = folder;

            try
            {
                FilePreviewControl.LoadFile(localPath);
                FilePreviewControl.Visibility = Visibility.Visible;
                UnsupportedFileMessage.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                ShowUnsupportedMessage(Properties.Resources.EmbeddedPreview_ErrorLoading_Title,
                                     string.Format(Properties.Resources.EmbeddedPreview_ErrorLoading_Message, ex.Message),
                                     file.Name);
            }
        }

        /// <summary>Deletes a preview folder; a folder that is not there is not an error.</summary>
        private static void RemoveFolder(string folder)
        {
            // Recursive delete. Only IO and access errors are swallowed, which covers a folder
            // that is missing or still locked by an open preview.
            try { System.IO.Directory.Delete(folder, true); }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Compares extensions case-insensitively; null, no extension or an empty one means not
        /// supported.
        /// </summary>
        private bool IsPreviewSupported(FileObject file)
        {
            if (file == null || string.IsNullOrEmpty(file.Extension))
                return false;

            string ext = file.Extension.ToLowerInvariant();
            var supportedExtensions = new[]
            {
                ".txt", ".log", ".ini", ".cfg", ".config", ".xml", ".json", ".csv",
                ".cs", ".vb", ".cpp", ".c", ".h", ".java", ".py", ".js", ".html", ".htm",
                ".css", ".sql", ".md", ".ps1", ".sh", ".yaml", ".yml"
            };

            var imageExtensions = new[]
            {
                ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico", ".tif", ".tiff"
            };

            // Beside plain text this also covers the rich-text format.
            if (ext == ".rtf")
                return true;

            return supportedExtensions.Contains(ext) || imageExtensions.Contains(ext);
        }

        private void ShowUnsupportedMessage(string title, string message, string fileName = null)
        {
            FilePreviewControl.Visibility = Visibility.Collapsed;
            UnsupportedFileMessage.Visibility = Visibility.Visible;
            
            MessageTitle.Text = title;
            MessageText.Text = message;
            // Null clears any file name left over from an earlier message.
            FileNameText.Text = fileName ?? string.Empty;
        }

        private void UpdateNavigationButtons()
        {
            // With one file or none, both buttons end up disabled.
            PreviousButton.IsEnabled = _currentIndex > 0;
            NextButton.IsEnabled = _currentIndex < _files.Count - 1;
        }

        private void PreviousButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentIndex > 0)
            {
                _currentIndex--;
                UpdatePreview();
                UpdateNavigationButtons();
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentIndex < _files.Count - 1)
            {
                _currentIndex++;
                UpdatePreview();
                UpdateNavigationButtons();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        private void EmbeddedFullPreviewControl_KeyDown(object sender, KeyEventArgs e)
        {
            // Handle keyboard navigation
            switch (e.Key)
            {
                case Key.Left:
                    // Goes through the button's enabled state so the keyboard keeps to the same
                    // bounds as the mouse. The key is marked handled even at either end, so it is
                    // not passed on to the parent.
                    if (PreviousButton.IsEnabled)
                        PreviousButton_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.Right:
                    if (NextButton.IsEnabled)
                        NextButton_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
                case Key.Escape:
                    CloseButton_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    break;
            }
        }
    }
}
