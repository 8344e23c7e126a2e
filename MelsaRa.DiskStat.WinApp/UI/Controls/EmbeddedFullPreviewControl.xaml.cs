/*
 * Embedded preview pane that steps through a list of files, one at a time. LoadFiles keeps only
 * entries whose IsFile is true and clamps the start position. Each move then runs UpdatePreview
 * and UpdateNavigationButtons in that order, and both read the shared _currentIndex and _files.
 * Clicks on Previous and Next and the Left, Right and Escape keys all run through the same
 * handlers. Closing only raises CloseRequested, so the hosting view has to remove or hide the
 * control itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.DiskStat.WinApp.Properties;

namespace MelsaRa.DiskStat.WinApp.UI.Controls;

/// <summary>
/// Control for displaying a file preview directly embedded in a ListView
/// </summary>
public partial class EmbeddedFullPreviewControl : UserControl
{
    /// <summary>
    /// Zero-based position in _files; it stays 0 when the list is empty.
    /// </summary>
    private int _currentIndex;
    /// <summary>
    /// Starts as an empty list rather than null, so Count checks work before LoadFiles runs.
    /// </summary>
    private List<FileObject> _files = new List<FileObject>();

    /// <summary>
    /// Raised by the Close button and by Escape; no handler here hides the control.
    /// </summary>
    public event EventHandler CloseRequested;

    public EmbeddedFullPreviewControl()
    {
        InitializeComponent();

        // The control takes keyboard focus once it is loaded so that KeyDown receives arrow and
        // Escape keys without a click first.
        Loaded += (s, e) => 
        {
            Focus();
            Keyboard.Focus(this);
        };

        KeyDown += EmbeddedFullPreviewControl_KeyDown;
        // Keyboard focus can only land on an element when Focusable is true.
        Focusable = true;
    }

    /// <summary>
    /// Loads a list of files to navigate between
    /// </summary>
    public void LoadFiles(IEnumerable<FileObject> files, int startIndex = 0)
    {
        // A null sequence becomes an empty list, and non-file entries are dropped before any index
        // is applied.
        _files = files?.Where(f => f.IsFile).ToList() ?? new List<FileObject>();
        // Clamps the start index into range. With 3 files and startIndex 5 this gives Min(5,2)=2,
        // then Max(0,2)=2. With no files Min gives -1 and Max lifts it to 0, and UpdatePreview
        // then shows the no-files message.
        _currentIndex = Math.Max(0, Math.Min(startIndex, _files.Count - 1));

        UpdatePreview();
        UpdateNavigationButtons();
    }

    /// <summary>
    /// Updates the currently displayed preview
    /// </summary>
    private void UpdatePreview()
    {
        // This guard covers an empty list as well as any index that is out of range.
        if (_files.Count == 0 || _currentIndex < 0 || _currentIndex >= _files.Count)
        {
            ShowUnsupportedMessage(
                Properties.Resources.EmbeddedPreview_NoFiles_Title,
                Properties.Resources.EmbeddedPreview_NoFiles_Message);
            return;
        }

        var currentFile = _files[_currentIndex];
        FileName.Text = currentFile.Name;
        FileIcon.Source = currentFile.IconPath;
        // Shows a one-based position, so index 0 of 3 files is formatted with 1 and 3.
        FilePosition.Text = string.Format(
            Properties.Resources.EmbeddedPreview_FilePosition,
            _currentIndex + 1,
            _files.Count);

        // Update metadata
        FileTypeText.Text = currentFile.FileTypeName ?? Properties.Resources.EmbeddedPreview_FileType;
        FileSizeText.Text = currentFile.PrettySize ?? "";

        // Handle file type
        try
        {
            // If LoadFile throws, the exception message and the file name go into the error panel,
            // and the header fields set above keep the current file's data.
            FilePreviewControl.LoadFile(currentFile.FullName);
            FilePreviewControl.Visibility = Visibility.Visible;
            UnsupportedFileMessage.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            ShowUnsupportedMessage(
                Properties.Resources.EmbeddedPreview_ErrorLoading_Title,
                string.Format(Properties.Resources.EmbeddedPreview_ErrorLoading_Message, ex.Message),
                currentFile.Name);
        }
    }

    /// <summary>
    /// Determines if a file type is supported for preview
    /// </summary>
    private bool IsPreviewSupported(FileObject file)
    {
        if (file == null || string.IsNullOrEmpty(file.Extension))
            return false;

        // Lower-casing makes the match case-insensitive, so ".PNG" matches ".png".
        var ext = file.Extension.ToLowerInvariant();

        // Supported file types
        string[] textExtensions = new[] {
            ".txt", ".log", ".ini", ".cfg", ".config", ".xml", ".json", ".csv",
            ".cs", ".vb", ".cpp", ".c", ".h", ".java", ".py", ".js", ".html",
            ".htm", ".css", ".sql", ".md", ".ps1", ".sh", ".yaml", ".yml"
        };

        string[] imageExtensions = new[] {
            ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico", ".tif", ".tiff"
        };

        // Special case for RTF
        if (ext == ".rtf")
            return true;

        return Array.Exists(textExtensions, e => e == ext) ||
               Array.Exists(imageExtensions, e => e == ext);
    }

    /// <summary>
    /// Shows a message for unsupported file types
    /// </summary>
    private void ShowUnsupportedMessage(string title, string message, string? fileName = null)
    {
        // Swaps the preview for the message panel. A null fileName leaves the file name line
        // empty.
        FilePreviewControl.Visibility = Visibility.Collapsed;
        UnsupportedFileMessage.Visibility = Visibility.Visible;
        MessageTitle.Text = title;
        MessageText.Text = message;
        FileNameText.Text = fileName ?? string.Empty;
    }

    /// <summary>
    /// Updates the state of the navigation buttons
    /// </summary>
    private void UpdateNavigationButtons()
    {
        // With an empty list both are false, because 0 > 0 and 0 < -1 both fail.
        PreviousButton.IsEnabled = _currentIndex > 0;
        NextButton.IsEnabled = _currentIndex < _files.Count - 1;
    }

    /// <summary>
    /// Navigate to the previous file
    /// </summary>
    private void PreviousButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentIndex > 0)
        {
            _currentIndex--;
            UpdatePreview();
            UpdateNavigationButtons();
        }
    }

    /// <summary>
    /// Navigate to the next file
    /// </summary>
    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentIndex < _files.Count - 1)
        {
            _currentIndex++;
            UpdatePreview();
            UpdateNavigationButtons();
        }
    }

    /// <summary>
    /// Close the preview
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Keyboard events for navigation and closing
    /// </summary>
    private void EmbeddedFullPreviewControl_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        switch (e.Key)
        {
            case System.Windows.Input.Key.Left:
                if (PreviousButton.IsEnabled)
                {
                    // Goes through the button's enabled state, so the key follows the same limits
                    // as a click.
                    PreviousButton_Click(this, new RoutedEventArgs());
                }
                // The key is marked handled even when the button is disabled, so WPF stops routing
                // it on to the parent elements.
                e.Handled = true;
                break;

            case System.Windows.Input.Key.Right:
                if (NextButton.IsEnabled)
                {
                    NextButton_Click(this, new RoutedEventArgs());
                }
                e.Handled = true;
                break;

            case System.Windows.Input.Key.Escape:
                CloseButton_Click(this, new RoutedEventArgs());
                e.Handled = true;
                break;
        }
    }
}
