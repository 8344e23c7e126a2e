/*
 * Previews a file inside a WPF user control as text, a hex dump, an image or RTF. Setting
 * FilePath, directly or through LoadFile and Clear, starts a 150 ms debounce timer, and its tick
 * runs LoadFileInternalAsync. That method cancels the previous load, resets the views, checks that
 * the file exists and is within MaxFileSize, then picks a view from the extension or by sniffing
 * the content. Each loader does its file work in Task.Run, then checks the shared cancellation
 * token before it writes to UI elements. _currentFile and _loadCancellation are shared with the
 * combo box handler, which reloads the same file in whichever mode the user picks.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Text;
using System.Windows.Documents;

namespace MelsaRa.DiskCommander.LibUI.UI.Controls;

/// <summary>
/// Control for previewing file content in different formats (Text, Hex, Image, RTF).
/// </summary>
public partial class FilePreviewControl : UserControl
{
    #region Dependency Properties

    /// <summary>
    /// Every change to this property goes through OnFilePathChanged, so bindings, LoadFile and
    /// Clear all schedule a debounced reload.
    /// </summary>
    public static readonly DependencyProperty FilePathProperty =
        DependencyProperty.Register(nameof(FilePath), typeof(string), typeof(FilePreviewControl),
            new PropertyMetadata(null, OnFilePathChanged));

    /// <summary>
    /// The default is 10 × 1024 × 1024 = 10,485,760 bytes. LoadFileInternalAsync compares
    /// FileInfo.Length against it, and a larger file gets a message instead of a view.
    /// </summary>
    public static readonly DependencyProperty MaxFileSizeProperty =
        DependencyProperty.Register(nameof(MaxFileSize), typeof(long), typeof(FilePreviewControl), 
            new PropertyMetadata(10 * 1024 * 1024L)); // 10 MB default

    public string FilePath
    {
        get => (string)GetValue(FilePathProperty);
        set => SetValue(FilePathProperty, value);
    }

    public long MaxFileSize
    {
        get => (long)GetValue(MaxFileSizeProperty);
        set => SetValue(MaxFileSizeProperty, value);
    }

    #endregion

    #region Fields

    /// <summary>
    /// Holds the file the views currently show. ClearViews sets it to null, and the loaders and the
    /// combo handler return early while it is null.
    /// </summary>
    private FileInfo? _currentFile;
    /// <summary>
    /// Only the text view sets this, to the encoding it picked from the file's byte order mark.
    /// </summary>
    private Encoding? _detectedEncoding;
    private const int MaxTextFileSize = 10 * 1024 * 1024; // 10 MB
    /// <summary>
    /// The hex view reads at most the first 1,048,576 bytes of the file.
    /// </summary>
    private const int MaxBinaryPreviewSize = 1024 * 1024; // 1 MB for hex view
    /// <summary>
    /// Sets the row width of the hex dump. Each byte takes three characters ("XX "), so a full
    /// row's hex part is 48 characters wide.
    /// </summary>
    private const int HexBytesPerLine = 16;

    // Performance optimizations:
    private CancellationTokenSource? _loadCancellation;

    /// <summary>
    /// A new timer replaces this one on every FilePath change, and the old one is stopped first, so
    /// only the latest path's tick fires.
    /// </summary>
    private DispatcherTimer? _debounceTimer;
    private const int DebounceDelayMs = 150;
    #endregion

    #region Constructor

    public FilePreviewControl()
    {
        InitializeComponent();
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Returns at once. The file loads about 150 ms later, asynchronously, so callers cannot await
    /// its completion.
    /// </summary>
    public void LoadFile(string filePath)
    {
        FilePath = filePath;
    }

    /// <summary>
    /// Clears the views right away. Setting FilePath to null also schedules a debounced load of
    /// null, which shows the "no file" message once the timer fires.
    /// </summary>
    public void Clear()
    {
        FilePath = null;
        ClearViews();
        FilePathTextBlock.Text = "No file loaded";
        FileSizeTextBlock.Text = "";
        FileTypeTextBlock.Text = "";
        EncodingTextBlock.Text = "";
    }

    #endregion

    #region Property Changed

    private static void OnFilePathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is FilePreviewControl control)
        {
            control.DebouncedLoadFile(e.NewValue as string);
        }
    }

    /// <summary>
    /// Paths set in quick succession keep restarting the 150 ms wait, so only the last one is
    /// loaded. Cancelling _loadCancellation here stops an in-flight load from painting an older
    /// file over the new state.
    /// </summary>
    private void DebouncedLoadFile(string? filePath)
    {
        // Cancel any pending load
        _loadCancellation?.Cancel();
        _debounceTimer?.Stop();

        // Create debounce timer
        _debounceTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(DebounceDelayMs)
        };

        // The handler stops the timer before loading so that the tick fires only once for this
        // path.
        _debounceTimer.Tick += async (s, e) =>
        {
            _debounceTimer.Stop();
            await LoadFileInternalAsync(filePath);
        };

        _debounceTimer.Start();
    }

    #endregion

    #region File Loading

    /// <summary>
    /// Runs on the UI thread. Only the FileInfo creation and the loaders' file reads go to the
    /// thread pool, and the code resumes here after each await.
    /// </summary>
    private async Task LoadFileInternalAsync(string? filePath)
    {
        // Cancel previous load
        _loadCancellation?.Cancel();
        // Each load gets its own token source, and every earlier source has been cancelled, so
        // only the newest load passes its token checks.
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;

        // Resetting _currentFile here makes combo box changes return early until the new file's
        // info is ready.
        ClearViews();

        if (string.IsNullOrWhiteSpace(filePath))
        {
            ShowMessage(Properties.Resources.FilePreview_NoFile_Title, Properties.Resources.FilePreview_NoFile_Message);
            return;
        }

        try
        {
            // Show loading indicator
            ShowMessage(Properties.Resources.FilePreview_Loading_Title, Properties.Resources.FilePreview_Loading_Message);
            
            // Get file info on background thread
            _currentFile = await Task.Run(() => new FileInfo(filePath), token);

            // A missing path shows the not-found message and loads no view.
            if (!_currentFile.Exists)
            {
                ShowMessage(Properties.Resources.FilePreview_FileNotFound_Title,
                    string.Format(Properties.Resources.FilePreview_FileNotFound_Message, filePath));
                return;
            }

            // Update file info
            FilePathTextBlock.Text = _currentFile.FullName;
            // FileInfo.Length is in bytes. FormatFileSize turns it into a readable size such as
            // "1.5 KB".
            FileSizeTextBlock.Text = FormatFileSize(_currentFile.Length);
            FileTypeTextBlock.Text = _currentFile.Extension.ToUpperInvariant();

            // Check file size
            if (_currentFile.Length > MaxFileSize)
            {
                // Only the header fields are filled for an oversized file, and its content is
                // never read.
                ShowMessage(Properties.Resources.FilePreview_FileTooLarge_Title, 
                    string.Format(Properties.Resources.FilePreview_FileTooLarge_Message,
                        FormatFileSize(_currentFile.Length), FormatFileSize(MaxFileSize)));
                return;
            }

            // Determine and load appropriate view (async)
            await DetermineAndLoadViewAsync(token);
        }
        catch (OperationCanceledException)
        {
            // Ignore cancellation
        }
        catch (Exception ex)
        {
            // An error that arrives after this load was superseded is dropped, so it cannot hide
            // the newer load's view.
            if (!token.IsCancellationRequested)
            {
                ShowMessage(Properties.Resources.FilePreview_ErrorLoading_Title,
                    string.Format(Properties.Resources.FilePreview_ErrorLoading_Message, ex.Message));
            }
        }
    }

    /// <summary>
    /// Checks in this order: image extension, then ".rtf", then a known text extension, then
    /// content sniffing. For example, ".PNG" is lowercased and matches the image list, while ".dat"
    /// goes to TryDetectTextFile and opens as text or hex.
    /// </summary>
    private async Task DetermineAndLoadViewAsync(CancellationToken token)
    {
        if (_currentFile == null) return;

        var extension = _currentFile.Extension.ToLowerInvariant();
        // The indices follow the combo box order: 0 Text, 1 Hex, 2 Image, 3 RTF.
        var viewModeIndex = -1;

        // Determine file type and set view mode
        if (IsImageFile(extension))
        {
            viewModeIndex = 2; // Image View
        }
        else if (extension == ".rtf")
        {
            viewModeIndex = 3; // Rich Text View
        }
        else if (IsTextFile(extension))
        {
            viewModeIndex = 0; // Text View
        }
        else
        {
            // Try to detect if it's text by reading first bytes on background thread
            var isTextFile = await Task.Run(() => TryDetectTextFile(_currentFile.FullName), token);
            viewModeIndex = isTextFile ? 0 : 1; // Text View : Hex View
        }

        // Sniffing takes time, so a newer load may have started in the meantime. In that case this
        // one stops before touching the combo box.
        if (token.IsCancellationRequested) return;

        // Update combo box without triggering event
        ViewModeComboBox.SelectionChanged -= ViewModeComboBox_SelectionChanged;
        // The handler is detached around this assignment. Otherwise
        // ViewModeComboBox_SelectionChanged would start a second, competing load.
        ViewModeComboBox.SelectedIndex = viewModeIndex;
        ViewModeComboBox.SelectionChanged += ViewModeComboBox_SelectionChanged;

        // Load appropriate view
        await LoadViewForIndexAsync(viewModeIndex, token);
    }

    /// <summary>
    /// An index outside 0–3 loads nothing.
    /// </summary>
    private async Task LoadViewForIndexAsync(int index, CancellationToken token)
    {
        switch (index)
        {
            case 0:
                await LoadTextViewAsync(token);
                break;
            case 1:
                await LoadHexViewAsync(token);
                break;
            case 2:
                await LoadImageViewAsync(token);
                break;
            case 3:
                await LoadRichTextViewAsync(token);
                break;
        }
    }

    /// <summary>
    /// Reads the whole file, which has already passed the MaxFileSize check, using the BOM-based
    /// encoding. Any error other than cancellation falls back to the hex view with the same token.
    /// </summary>
    private async Task LoadTextViewAsync(CancellationToken token)
    {
        if (_currentFile == null) return;

        try
        {
            // Run file operations on background thread
            var result = await Task.Run(() =>
            {
                // Detect encoding
                var encoding = DetectEncoding(_currentFile.FullName);

                // Read file with detected encoding
                var text = File.ReadAllText(_currentFile.FullName, encoding);

                return (encoding, text);
            }, token);

            // A newer load may have started during the background read, so the result is dropped
            // in that case.
            if (token.IsCancellationRequested) return;

            _detectedEncoding = result.encoding;
            TextViewBox.Text = result.text;
            ShowTextView();
            // Shows the name of the encoding that was used to decode the text.
            EncodingTextBlock.Text = string.Format(Properties.Resources.FilePreview_Encoding, _detectedEncoding.EncodingName);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that it is not mistaken for a read failure and turned
            // into a hex fallback.
            throw;
        }
        catch (Exception)
        {
            // If text reading fails, fall back to hex view
            await LoadHexViewAsync(token);
        }
    }

    /// <summary>
    /// Builds a classic dump. For a 20-byte file, row one is "00000000  ", sixteen "XX " pairs, two
    /// spaces and sixteen ASCII characters. Row two is "00000010  " with four bytes, then (16 − 4)
    /// × 3 = 36 padding spaces, two spaces and four ASCII characters.
    /// </summary>
    private async Task LoadHexViewAsync(CancellationToken token)
    {
        if (_currentFile == null) return;

        try
        {
            // Run file operations on background thread
            var result = await Task.Run(() =>
            {
                // The cast to int is in range because the value is at most 1 MB.
                var bytesToRead = (int)Math.Min(_currentFile.Length, MaxBinaryPreviewSize);
                var bytes = new byte[bytesToRead];

                using (var stream = new FileStream(_currentFile.FullName, FileMode.Open, FileAccess.Read))
                {
                    // With throwOnEndOfStream set to false, a file that shrank since FileInfo was
                    // read returns fewer bytes. The resize then trims the buffer to the bytes
                    // actually read.
                    var totalRead = stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);

                    // Resize if we read less than expected
                    if (totalRead < bytes.Length)
                    {
                        Array.Resize(ref bytes, totalRead);
                    }
                }
                
                var hexView = new StringBuilder();
                var textView = new StringBuilder();

                for (int i = 0; i < bytes.Length; i++)
                {
                    // A new row starts every 16 bytes. For any row after the first, the previous
                    // row's ASCII column is flushed before the new offset is written.
                    if (i % HexBytesPerLine == 0)
                    {
                        if (i > 0)
                        {
                            hexView.Append("  ");
                            hexView.Append(textView.ToString());
                            hexView.AppendLine();
                            textView.Clear();
                        }
                        // The offset is written as 8 hex digits, so byte 32 starts a row labelled
                        // "00000020".
                        hexView.AppendFormat("{0:X8}  ", i);
                    }

                    hexView.AppendFormat("{0:X2} ", bytes[i]);

                    // Build ASCII representation
                    var b = (char)bytes[i];
                    // Bytes 32–126 appear as their ASCII character, and every other byte appears
                    // as '.'.
                    textView.Append(b >= 32 && b < 127 ? b : '.');
                }

                // Append remaining ASCII
                if (textView.Length > 0)
                {
                    // Pads a short last row so its ASCII column lines up with the rows above. When
                    // the length is a multiple of 16, remaining equals 16 and no padding is added.
                    // An empty file produces an empty dump.
                    var remaining = HexBytesPerLine - (bytes.Length % HexBytesPerLine);
                    if (remaining < HexBytesPerLine)
                    {
                        hexView.Append(new string(' ', remaining * 3));
                    }
                    hexView.Append("  ");
                    hexView.Append(textView.ToString());
                }

                // Add info if file is larger than preview
                if (bytes.Length < _currentFile.Length)
                {
                    hexView.AppendLine();
                    hexView.AppendLine();
                    hexView.AppendFormat(
                        Properties.Resources.FilePreview_PreviewLimited,
                        FormatFileSize(bytes.Length),
                        FormatFileSize(_currentFile.Length));
                }

                return (hexView.ToString(), bytes.Length, _currentFile.Length);
            }, token);

            if (token.IsCancellationRequested) return;

            HexViewBox.Text = result.Item1;
            ShowHexView();
            // Shows how many bytes were read against the file's total length.
            EncodingTextBlock.Text = string.Format(Properties.Resources.FilePreview_ShowingBytes, result.Item2, result.Item3);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            if (!token.IsCancellationRequested)
            {
                ShowMessage(Properties.Resources.FilePreview_ErrorLoadingHex_Title,
                    string.Format(Properties.Resources.FilePreview_ErrorLoadingHex_Message, ex.Message));
            }
        }
    }

    /// <summary>
    /// With BitmapCacheOption.OnLoad, the bitmap is fully decoded inside EndInit, so the file is
    /// not needed afterwards. Freezing the bitmap lets the UI thread use an image created on a pool
    /// thread. A decode error falls back to hex.
    /// </summary>
    private async Task LoadImageViewAsync(CancellationToken token)
    {
        if (_currentFile == null) return;

        try
        {
            var image = await Task.Run(() =>
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(_currentFile.FullName);
                bitmap.EndInit();
                bitmap.Freeze(); // For cross-thread access
                return bitmap;
            }, token);

            if (token.IsCancellationRequested) return;

            ImageView.Source = image;
            ShowImageView();
            // Shows the decoded pixel dimensions.
            EncodingTextBlock.Text = string.Format(Properties.Resources.FilePreview_ImageDimensions, image.PixelWidth, image.PixelHeight);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // If image loading fails, fall back to hex view
            await LoadHexViewAsync(token);
        }
    }

    /// <summary>
    /// Reads the raw bytes in the background. The RTF itself is parsed afterwards on the UI thread,
    /// because the TextRange belongs to RichTextViewBox's document.
    /// </summary>
    private async Task LoadRichTextViewAsync(CancellationToken token)
    {
        if (_currentFile == null) return;

        try
        {
            var rtfBytes = await Task.Run(() =>
            {
                using var stream = new FileStream(_currentFile.FullName, FileMode.Open, FileAccess.Read);
                var bytes = new byte[stream.Length];
                var totalRead = stream.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
                
                if (totalRead < bytes.Length)
                {
                    Array.Resize(ref bytes, totalRead);
                }
                
                return bytes;
            }, token);

            if (token.IsCancellationRequested) return;

            // Create TextRange and load RTF
            var textRange = new TextRange(RichTextViewBox.Document.ContentStart, RichTextViewBox.Document.ContentEnd);
            // The range spans the whole document, and Load replaces its content with the parsed
            // RTF. A parse error falls back to hex.
            using (var ms = new MemoryStream(rtfBytes))
            {
                textRange.Load(ms, DataFormats.Rtf);
            }
            ShowRichTextView();
            EncodingTextBlock.Text = Properties.Resources.FilePreview_RTFDocument;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // If RTF loading fails, fall back to hex view
            await LoadHexViewAsync(token);
        }
    }

    #endregion

    #region View Mode Changed

    /// <summary>
    /// Handles a mode switch made by the user, with its own new token that cancels any running
    /// load. Text and Hex are offered for any file. Image and RTF require a matching extension;
    /// otherwise the box is reset to Text with the handler detached, and the text view is loaded.
    /// </summary>
    private async void ViewModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A SelectedIndex of -1 means nothing is selected, and nothing happens until a file is
        // loaded.
        if (_currentFile == null || ViewModeComboBox.SelectedIndex < 0)
            return;

        var extension = _currentFile.Extension.ToLowerInvariant();

        // Cancel any pending load and create new cancellation token
        _loadCancellation?.Cancel();
        _loadCancellation = new CancellationTokenSource();
        var token = _loadCancellation.Token;

        try
        {
            switch (ViewModeComboBox.SelectedIndex)
            {
                case 0:
                    await LoadTextViewAsync(token);
                    break;
                case 1:
                    await LoadHexViewAsync(token);
                    break;
                case 2:
                    if (IsImageFile(extension))
                    {
                        await LoadImageViewAsync(token);
                    }
                    else
                    {
                        ShowMessage(Properties.Resources.FilePreview_InvalidViewMode_Image_Title,
                            Properties.Resources.FilePreview_InvalidViewMode_Image_Message);
                        ViewModeComboBox.SelectionChanged -= ViewModeComboBox_SelectionChanged;
                        ViewModeComboBox.SelectedIndex = 0;
                        ViewModeComboBox.SelectionChanged += ViewModeComboBox_SelectionChanged;
                        await LoadTextViewAsync(token);
                    }
                    break;
                case 3:
                    if (extension == ".rtf")
                    {
                        await LoadRichTextViewAsync(token);
                    }
                    else
                    {
                        ShowMessage(Properties.Resources.FilePreview_InvalidViewMode_Image_Title,
                            Properties.Resources.FilePreview_InvalidViewMode_RTF_Message);
                        ViewModeComboBox.SelectionChanged -= ViewModeComboBox_SelectionChanged;
                        ViewModeComboBox.SelectedIndex = 0;
                        ViewModeComboBox.SelectionChanged += ViewModeComboBox_SelectionChanged;
                        await LoadTextViewAsync(token);
                    }
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Ignore cancellation
        }
        catch (Exception ex)
        {
            // A failure that arrives after cancellation is dropped, just as in
            // LoadFileInternalAsync.
            if (!token.IsCancellationRequested)
            {
                ShowMessage("Error Switching View", $"Failed to switch view mode:\n{ex.Message}");
            }
        }
    }

    #endregion

    #region Helper Methods

    private void ShowTextView()
    {
        HideAllViews();
        TextViewScroller.Visibility = Visibility.Visible;
    }

    private void ShowHexView()
    {
        HideAllViews();
        HexViewScroller.Visibility = Visibility.Visible;
    }

    private void ShowImageView()
    {
        HideAllViews();
        ImageViewScroller.Visibility = Visibility.Visible;
    }

    private void ShowRichTextView()
    {
        HideAllViews();
        RichTextViewScroller.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Hides the content views first, so the message panel and the content views are never shown
    /// together.
    /// </summary>
    private void ShowMessage(string title, string message)
    {
        HideAllViews();
        MessageTitle.Text = title;
        MessageText.Text = message;
        MessagePanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Each Show method calls this first, so after it exactly one of the five panels is visible.
    /// </summary>
    private void HideAllViews()
    {
        TextViewScroller.Visibility = Visibility.Collapsed;
        HexViewScroller.Visibility = Visibility.Collapsed;
        ImageViewScroller.Visibility = Visibility.Collapsed;
        RichTextViewScroller.Visibility = Visibility.Collapsed;
        MessagePanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Resets the content and the file state but leaves visibility alone. The caller's next Show
    /// method decides what is displayed.
    /// </summary>
    private void ClearViews()
    {
        TextViewBox.Text = string.Empty;
        HexViewBox.Text = string.Empty;
        ImageView.Source = null;
        RichTextViewBox.Document.Blocks.Clear();
        _currentFile = null;
        _detectedEncoding = null;
    }

    /// <summary>
    /// Compares exactly and case-sensitively against lowercase entries, so callers must lowercase
    /// the extension first.
    /// </summary>
    private static bool IsTextFile(string extension)
    {
        var textExtensions = new[]
        {
            ".txt", ".log", ".ini", ".cfg", ".config", ".xml", ".json", ".csv",
            ".cs", ".vb", ".cpp", ".c", ".h", ".java", ".py", ".js", ".html", ".htm",
            ".css", ".sql", ".md", ".ps1", ".sh", ".yaml", ".yml"
        };
        return Array.Exists(textExtensions, ext => ext == extension);
    }

    private static bool IsImageFile(string extension)
    {
        var imageExtensions = new[]
        {
            ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico", ".tif", ".tiff"
        };
        return Array.Exists(imageExtensions, ext => ext == extension);
    }

    /// <summary>
    /// Samples up to 8 KB. An empty file, or one with more than 5% NUL bytes, counts as binary;
    /// otherwise the file is text when over 85% of bytes are tab, LF, CR, 32–126 or ≥128. For
    /// example, 1000 bytes with 60 NULs → 60 &gt; 50 → binary, and 1000 bytes with 100 other
    /// control bytes → 900/1000 = 0.9 → text.
    /// </summary>
    private static bool TryDetectTextFile(string filePath)
    {
        try
        {
            // Read first 8KB to check if it's text
            var buffer = new byte[8192];
            int read;
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // A single Read may return fewer bytes than requested, so read holds the actual
                // count and later loops use only that many bytes.
                read = stream.Read(buffer, 0, Math.Min(buffer.Length, (int)stream.Length));
            }

            if (read == 0) return false;

            // Count printable ASCII characters vs binary values
            var printableCount = 0;
            var binaryCount = 0;
            var nullCount = 0;

            for (int i = 0; i < read; i++)
            {
                byte b = buffer[i];
                
                // Control characters (0-31): only tab, LF, CR are acceptable
                if (b == 0) {
                    nullCount++;
                }
                else if (b == 9 || b == 10 || b == 13) {
                    // Tab, LF, CR - these are common in text files, treat as printable
                    printableCount++;
                }
                else if (b >= 32 && b <= 126) {
                    // Printable ASCII range (space to ~)
                    printableCount++;
                }
                else if (b >= 128) {
                    // High-byte characters - could be valid UTF-8/UTF-16 text
                    printableCount++;
                }
                else {
                    // Low control characters (SOH, STX, etc) and DEL - binary indicator
                    binaryCount++;
                }
            }

            // If more than 5% are null bytes, it's binary
            if (nullCount > read * 0.05)
            {
                // Bytes ≥128 count as printable, so a NUL-heavy file, such as ASCII text stored as
                // UTF-16, is decided by this earlier check.
                return false;
            }

            // If more than 85% is printable/high-byte, likely text. Otherwise, it's binary.
            return ((double)printableCount / read) > 0.85;
        }
        catch
        {
            // Any exception, such as a locked or unreadable file, counts as binary, and the file
            // is shown as hex.
            return false;
        }
    }

    /// <summary>
    /// Reads up to 4 bytes and matches byte order marks. FF FE 00 00 (UTF-32 LE) must be tested
    /// before FF FE (UTF-16 LE), which is a prefix of it. Files with no mark, or shorter than the
    /// mark, default to UTF-8.
    /// </summary>
    private static Encoding DetectEncoding(string filePath)
    {
        // Check for BOM to detect encoding
        var bom = new byte[4];
        int read;
        using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
        {
            read = stream.Read(bom, 0, 4);
        }

        if (read >= 3 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF)
            return Encoding.UTF8;
        if (read >= 4 && bom[0] == 0xFF && bom[1] == 0xFE && bom[2] == 0x00 && bom[3] == 0x00)
            return Encoding.UTF32;
        if (read >= 2 && bom[0] == 0xFF && bom[1] == 0xFE)
            return Encoding.Unicode; // UTF-16 LE
        if (read >= 2 && bom[0] == 0xFE && bom[1] == 0xFF)
            return Encoding.BigEndianUnicode; // UTF-16 BE

        // Default to UTF-8 without BOM
        return Encoding.UTF8;
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the largest unit is reached, then formats
    /// it with up to two decimals. For example, 1536 → "1.5 KB" and 5,000,000 → 4882.8 KB → "4.77
    /// MB", with the unit names coming from resources.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        string[] sizes = { Properties.Resources.Converter_Bytes, Properties.Resources.Converter_KB, Properties.Resources.Converter_MB, Properties.Resources.Converter_GB, Properties.Resources.Converter_TB };
        double len = bytes;
        int order = 0;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        return $"{len:0.##} {sizes[order]}";
    }

    #endregion
}
