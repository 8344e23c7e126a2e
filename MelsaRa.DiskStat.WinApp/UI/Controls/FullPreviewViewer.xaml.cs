/*
 * Shows one file at a time from a list, with previous and next navigation through buttons or the
 * arrow keys. LoadFiles keeps only entries whose IsFile is true, clamps the start position and
 * then refreshes the preview and the button states; every navigation step repeats that same pair
 * of calls. The list and the current index are the only state shared between the handlers. Escape
 * and the close button only raise CloseRequested, so hiding the viewer is left to whoever
 * subscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelsaRa.DiskCommander.LibUI.UI.Controls;
using MelsaRa.DiskStat.WinApp.Properties;
using Path = System.IO.Path;

namespace MelsaRa.DiskStat.WinApp.UI.Controls;

/// <summary>
/// Interaction logic for FullPreviewViewer.xaml
/// </summary>
public partial class FullPreviewViewer : UserControl
{
    public event EventHandler CloseRequested;

    /// <summary>
    /// Replaced on each LoadFiles call; _currentIndex is a position within this filtered list, not
    /// within the sequence that was passed in.
    /// </summary>
    private List<FileObject> _files = new();
    private int _currentIndex;

    public FullPreviewViewer()
    {
        InitializeComponent();

        // Set focus when loaded
        Loaded += (s, e) =>
        {
            // Keyboard focus is needed here because arrow and Escape handling depends on this
            // control's own KeyDown. Focusable is already true by the time Loaded fires.
            Focus();
            Keyboard.Focus(this);
        };

        // Register keyboard events
        KeyDown += FullPreviewViewer_KeyDown;

        // Ensure this control can receive keyboard focus
        Focusable = true;
    }

    public void LoadFiles(IEnumerable<FileObject> files, int startIndex = 0)
    {
        // A null argument yields an empty list. Because directories are removed first, startIndex
        // counts only files.
        _files = files?.Where(f => f.IsFile).ToList() ?? new List<FileObject>();
        // For example, startIndex 7 with 3 files gives Min(7, 2) = 2, and a negative start gives
        // 0. With an empty list, Min gives -1 and Max lifts it to 0.
        _currentIndex = Math.Max(0, Math.Min(startIndex, _files.Count - 1));
        UpdatePreview();
        UpdateNavigationButtons();
    }

    private void UpdatePreview()
    {
        // An empty list ends up here with index 0 after clamping, so the no-files message is shown
        // instead of indexing into the list.
        if (_files.Count == 0 || _currentIndex < 0 || _currentIndex >= _files.Count)
        {
            ShowUnsupportedMessage(Properties.Resources.FullPreview_NoFiles_Title, Properties.Resources.FullPreview_NoFiles_Message);
            return;
        }

        var currentFile = _files[_currentIndex];

        // Update UI elements
        FileName.Text = currentFile.Name;
        FileIcon.Source = currentFile.IconPath;
        // Shown one-based: index 0 of 5 files is passed as 1 and 5.
        FilePosition.Text = string.Format(Properties.Resources.FullPreview_FilePosition, _currentIndex + 1, _files.Count);

        // The name, icon and position are already updated, so a failed load still shows which file
        // it was, alongside the exception text.
        try
        {
            // For displaying the preview, pass the file path to the preview control
            FilePreviewControl.LoadFile(currentFile.FullName);
            FilePreviewControl.Visibility = Visibility.Visible;
            UnsupportedFileMessage.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            ShowUnsupportedMessage(Properties.Resources.FullPreview_ErrorLoading_Title,
                string.Format(Properties.Resources.FullPreview_ErrorLoading_Message, ex.Message), currentFile.Name);
        }
    }

    private bool IsPreviewSupported(FileObject file)
    {
        if (file == null || string.IsNullOrEmpty(file.Extension))
            return false;

        var extension = file.Extension.ToLowerInvariant();

        // Text-based extensions
        var textExtensions = new[]
        {
            ".txt", ".log", ".ini", ".cfg", ".config", ".xml", ".json", ".csv", ".cs", ".vb", ".cpp", ".c", ".h",
            ".java", ".py", ".js", ".html", ".htm", ".css", ".sql", ".md", ".ps1", ".sh", ".yaml", ".yml"
        };

        // Image extensions
        var imageExtensions = new[]
        {
            ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico", ".tif", ".tiff"
        };

        // Special: RTF files
        if (extension == ".rtf")
            return true;

        // Return true if extension is supported
        return textExtensions.Contains(extension) || imageExtensions.Contains(extension);
    }

    private void ShowUnsupportedMessage(string title, string message, string fileName = null)
    {
        FilePreviewControl.Visibility = Visibility.Collapsed;
        UnsupportedFileMessage.Visibility = Visibility.Visible;
        MessageTitle.Text = title;
        MessageText.Text = message;
        FileNameText.Text = fileName ?? string.Empty;
    }

    private void UpdateNavigationButtons()
    {
        PreviousButton.IsEnabled = _currentIndex > 0;
        PreviousButton.Opacity = PreviousButton.IsEnabled ? 0.7 : 0.3;

        // With a single file, both buttons are disabled and dimmed to 0.3 opacity.
        NextButton.IsEnabled = _currentIndex < _files.Count - 1;
        NextButton.Opacity = NextButton.IsEnabled ? 0.7 : 0.3;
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

    private void FullPreviewViewer_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Left:
                // The keys honour the button state, so they cannot step past either end. The event
                // is marked handled even when nothing moves, so it stops routing further.
                if (PreviousButton.IsEnabled)
                {
                    PreviousButton_Click(this, new RoutedEventArgs());
                }

                e.Handled = true;
                break;

            case Key.Right:
                if (NextButton.IsEnabled)
                {
                    NextButton_Click(this, new RoutedEventArgs());
                }

                e.Handled = true;
                break;

            case Key.Escape:
                CloseButton_Click(this, new RoutedEventArgs());
                e.Handled = true;
                break;
        }
    }
}
