using System;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.DiskCommander.LibUI.UI.Controls;

namespace MelsaRa.DiskStat.WinApp.Examples;

/// <summary>
/// Examples demonstrating how to use FilePreviewControl
/// </summary>
public static class FilePreviewControlExample
{
    /// <summary>
    /// Example 1: Basic usage - Add FilePreviewControl to a window
    /// </summary>
    public static void Example1_BasicUsage()
    {
        // Create a window
        var window = new Window
        {
            Title = "File Preview Example",
            Width = 800,
            Height = 600
        };

        // Add FilePreviewControl to window
        var previewControl = new FilePreviewControl();
        window.Content = previewControl;

        // Load a text file
        string filePath = @"C:\Windows\System32\drivers\etc\hosts";
        if (System.IO.File.Exists(filePath))
        {
            previewControl.LoadFile(filePath);
        }

        window.Show();
    }

    /// <summary>
    /// Example 2: Integration with file browser dialog
    /// </summary>
    public static void Example2_FileBrowserWithPreview()
    {
    }

    /// <summary>
    /// Example 3: Load file with custom file size limit
    /// </summary>
    public static void Example3_CustomFileSizeLimit()
    {
        // MaxFileSize is counted in bytes; 20 * 1024 * 1024 is 20,971,520.
        var previewControl = new FilePreviewControl
        {
            // Set maximum file size to 20 MB
            MaxFileSize = 20 * 1024 * 1024
        };

        string filePath = @"C:\LargeFiles\data.log";
        if (System.IO.File.Exists(filePath))
        {
            previewControl.LoadFile(filePath);
        }
    }

    /// <summary>
    /// Example 4: MVVM Pattern - Bind to ViewModel
    /// </summary>
    public static void Example4_MVVMDataBinding()
    {
    }

    /// <summary>
    /// Example 5: Switching between View Modes
    /// </summary>
    public static void Example5_ViewModeSwitching()
    {
        var previewControl = new FilePreviewControl();

        string filePath = @"C:\example.txt";
        // No existence check comes first here, so this load relies on the control's own handling
        // of a missing file.
        previewControl.LoadFile(filePath);
    }

    /// <summary>
    /// Example 6: Error handling
    /// </summary>
    public static void Example6_ErrorHandling()
    {
        var previewControl = new FilePreviewControl();

        // Try to load non-existent file
        string nonExistentFile = @"C:\DoesNotExist.txt";
        // These loads deliberately pass paths that are missing, too large or unreadable, to show
        // how the control reacts to each.
        previewControl.LoadFile(nonExistentFile);

        // Try to load file exceeding size limit
        previewControl.MaxFileSize = 1024; // 1 KB
        string largeFile = @"C:\Windows\System32\cmd.exe";
        if (System.IO.File.Exists(largeFile))
        {
            previewControl.LoadFile(largeFile);
        }

        // Try to load file with access denied
        string protectedFile = @"C:\System Volume Information\somefile";
        previewControl.LoadFile(protectedFile);

        // Clear resets the control after the failed loads.
        previewControl.Clear();
    }

    /// <summary>
    /// Example 7: Integration with DiskStat FileObject
    /// </summary>
    public static void Example7_DiskStatIntegration()
    {
    }

    /// <summary>
    /// Example 8: Standalone file viewer
    /// </summary>
    public static void Example8_StandaloneViewer()
    {
        var viewerWindow = new Window
        {
            Title = "File Viewer",
            Width = 900,
            Height = 700,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };

        var previewControl = new FilePreviewControl
        {
            MaxFileSize = 10 * 1024 * 1024 // 10 MB
        };

        viewerWindow.Content = previewControl;

        // Get file from command line or dialog
        string? filePath = GetFileFromCommandLineOrDialog();
        if (!string.IsNullOrEmpty(filePath))
        {
            previewControl.LoadFile(filePath);
            viewerWindow.ShowDialog();
        }
    }

    private static string GetFileFromCommandLineOrDialog()
    {
        return @"C:\example.txt";
    }

    /// <summary>
    /// Example 9: Bulk preview - switching between multiple files
    /// </summary>
    public static void Example9_BulkPreview()
    {
        var previewControl = new FilePreviewControl();

        string[] filesToPreview =
        [
            @"C:\file1.txt",
        @"C:\file2.log",
        @"C:\image.png",
        ];

        foreach (string file in filesToPreview)
        {
            if (System.IO.File.Exists(file))
            {
                // Thread.Sleep blocks the calling thread, so on the UI thread the window cannot
                // repaint between files during the pause.
                previewControl.LoadFile(file);

                // Wait for user to view, or user can manually trigger next file
                System.Threading.Thread.Sleep(2000);
            }
        }
    }

    /// <summary>
    /// Example 10: Handling large files with memory awareness
    /// </summary>
    public static void Example10_LargeFileHandling()
    {
        var previewControl = new FilePreviewControl();

        // Check available memory before loading large files
        long availableMemory = GetAvailableMemoryInBytes();

        // Set max file size based on available memory
        previewControl.MaxFileSize = Math.Min(
            availableMemory / 10, // Use maximum 10% of available memory
            50 * 1024 * 1024      // Cap at 50 MB
        );

        string largeFile = @"C:\LargeFiles\database.log";
        if (System.IO.File.Exists(largeFile))
        {
            var fileInfo = new System.IO.FileInfo(largeFile);

            // Files over the limit are not refused; the user is asked first and the file is loaded
            // only on Yes.
            if (fileInfo.Length > previewControl.MaxFileSize)
            {
                // Warn user about large file
                var result = Shared.Lib.UI.Dialogs.MessageBoxEx.Show(
                    $"This file is very large ({FormatFileSize(fileInfo.Length)}). " +
                    "Preview may take some time and use significant memory. Continue?",
                    "Large File Warning",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning
                    );

                if (result == MessageBoxResult.Yes)
                {
                    previewControl.LoadFile(largeFile);
                }
            }
            else
            {
                previewControl.LoadFile(largeFile);
            }
        }
    }

    private static long GetAvailableMemoryInBytes()
    {
        return 500 * 1024 * 1024; // Return 500 MB for example
    }

    private static string FormatFileSize(long bytes)
    {
        string[] sizes = ["B", "KB", "MB", "GB"];
        double len = bytes;
        int order = 0;
        // Stops at GB so the index never goes past the unit array; 1,572,864 bytes becomes 1.5 MB.
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len = len / 1024;
        }
        return $"{len:0.##} {sizes[order]}";
    }
}
