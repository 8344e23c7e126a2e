/*
 * A WPF dialog for choosing a servicing target of one of three kinds: an offline Windows root, a
 * mounted image folder or an image file. Switching kind goes through SetKind, which keeps one
 * typed path per kind and fills the combo of detected targets. The path box and that combo mirror
 * each other, and the _syncing flag keeps their handlers from echoing. Each path edit runs
 * Validate, which checks the disk and, for image files, queues a debounced read of the image
 * indexes through the injected delegate. UseButton is enabled only when a path passes, no read is
 * running and, for images, an index is selected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Win32;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Shared.UpdateManager.Library.Results;
using MelsaRa.Shared.UpdateManager.Library.Targets;
using MelsaRa.UpdateManager.WinApp.Properties;
using MelsaRa.UpdateManager.WinApp.UI.Models;
using MelsaRa.UpdateManager.WinApp.UI.Support;

namespace MelsaRa.UpdateManager.WinApp.UI.Dialogs
{
	public partial class TargetDialog : Window, IComponentConnector
	{
		/// <summary>
		/// Delay handed to LiveRegion.SetText with each validation message.
		/// </summary>
		private static readonly TimeSpan ErrorAnnounceDelay = TimeSpan.FromMilliseconds(800.0);

		private readonly IReadOnlyList<TargetItem> _roots;

		/// <summary>
		/// Detected mounts; ValidateMountedFolder also accepts any folder listed here without
		/// checking its contents.
		/// </summary>
		private readonly IReadOnlyList<TargetItem> _mounts;

		/// <summary>
		/// Awaited in ReadTimer_Tick; a thrown exception is turned into a failed result there.
		/// </summary>
		private readonly Func<string, Task<EngineResult<IReadOnlyList<ImageIndexInfo>>>> _readImageIndexes;

		/// <summary>
		/// When true, ValidateOfflineRoot skips the check against the running system's drive.
		/// </summary>
		private readonly bool _isWindowsPE;

		/// <summary>
		/// Debounce timer, stopped when the dialog closes.
		/// </summary>
		private readonly DispatcherTimer _readTimer;

		/// <summary>
		/// One remembered path per kind, indexed by (int)TargetRequestKind, so kind values must
		/// stay within 0 to 2.
		/// </summary>
		private readonly string[] _paths = new string[3] { string.Empty, string.Empty, string.Empty };

		private TargetRequestKind _kind;

		/// <summary>
		/// Set while code changes the path box or combos, so their change handlers do not write
		/// back or re-validate.
		/// </summary>
		private bool _syncing;

		/// <summary>
		/// Image path waiting for the timer; _readingPath is the one being read, and _readPath and
		/// _readError hold the last finished read.
		/// </summary>
		private string? _pendingRead;

		private string? _readingPath;

		private string? _readPath;

		private string? _readError;

		/// <summary>The chosen target once <c>DialogResult</c> is true.</summary>
		internal TargetRequest? Result { get; private set; }
		internal TargetDialog(
			IReadOnlyList<TargetItem> roots,
			IReadOnlyList<TargetItem> mounts,
			Func<string, Task<EngineResult<IReadOnlyList<ImageIndexInfo>>>> readImageIndexes,
			bool isWindowsPE)
		{
			ArgumentNullException.ThrowIfNull(roots);
			ArgumentNullException.ThrowIfNull(mounts);
			ArgumentNullException.ThrowIfNull(readImageIndexes);

			_roots = roots;
			_mounts = mounts;
			_readImageIndexes = readImageIndexes;
			_isWindowsPE = isWindowsPE;

			InitializeComponent();
			WindowEx.CenterWindow(this);
			Loaded += delegate
			{
				WindowEx.CenterOnOwner(this, shadow: false);
			};

			_readTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
			{
				Interval = TimeSpan.FromMilliseconds(400.0)
			};
			_readTimer.Tick += ReadTimer_Tick;
			Closed += delegate
			{
				_readTimer.Stop();
			};

			// Offline root is preselected only when roots were detected; otherwise the image-file
			// kind is.
			if (roots.Count > 0)
			{
				KindOfflineRoot.IsChecked = true;
			}
			else
			{
				KindImageFile.IsChecked = true;
			}
		}

		private void Kind_Checked(object sender, RoutedEventArgs e)
		{
			// Any sender other than the two named buttons maps to ImageFile.
			TargetRequestKind kind = sender switch
			{
				_ when sender == KindOfflineRoot => TargetRequestKind.OfflineRoot,
				_ when sender == KindMountedFolder => TargetRequestKind.MountedFolder,
				_ => TargetRequestKind.ImageFile
			};
			SetKind(kind);
		}

		private void SetKind(TargetRequestKind kind)
		{
			// Stores the text under the old kind before switching, so returning to a kind restores
			// its text; on the first call _kind still holds its default value.
			_paths[(int)_kind] = PathBox.Text;
			_kind = kind;
			// Leaving the image kind drops a queued read; a read already running still finishes,
			// but ReadTimer_Tick discards it once the box no longer holds its path.
			if (kind != TargetRequestKind.ImageFile)
			{
				_readTimer.Stop();
				_pendingRead = null;
			}
			IReadOnlyList<TargetItem> detected = kind switch
			{
				TargetRequestKind.OfflineRoot => _roots,
				TargetRequestKind.MountedFolder => _mounts,
				_ => Array.Empty<TargetItem>(),
			};
			// Guarded so the restored text and list do not trigger the change handlers; Validate
			// runs once at the end instead.
			_syncing = true;
			try
			{
				PathBox.Text = _paths[(int)kind];
				DetectedCombo.ItemsSource = detected;
				// Selects the detected item matching the restored path, or nothing.
				DetectedCombo.SelectedItem = detected.FirstOrDefault((TargetItem item) => SamePath(PathOf(item), PathBox.Text));
			}
			finally
			{
				_syncing = false;
			}
			DetectedPanel.Visibility = ((detected.Count > 0) ? Visibility.Visible : Visibility.Collapsed);
			BrowseButton.Content = ((kind == TargetRequestKind.ImageFile) ? Properties.Resources.TargetDialog_Browse : Shared.Lib.UI.Properties.Resources.Button_BrowseForFolder);
			ImagePanel.Visibility = (ReadOnlySwitch.Visibility = ((kind == TargetRequestKind.ImageFile) ? Visibility.Visible : Visibility.Collapsed));
			Validate();
		}

		private void DetectedCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_syncing || !(DetectedCombo.SelectedItem is TargetItem target))
			{
				return;
			}
			// Setting the text raises PathBox_TextChanged, which re-selects the same item and
			// validates.
			PathBox.Text = PathOf(target);
			PathBox.CaretIndex = PathBox.Text.Length;
		}

		private void PathBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (!_syncing)
			{
				// Typing selects the matching detected item or clears the selection; the guard
				// stops DetectedCombo_SelectionChanged from writing the path back.
				if (DetectedCombo.ItemsSource is IReadOnlyList<TargetItem> detected)
				{
					_syncing = true;
					try
					{
						DetectedCombo.SelectedItem = detected.FirstOrDefault((TargetItem item) => SamePath(PathOf(item), PathBox.Text));
					}
					finally
					{
						_syncing = false;
					}
				}
				Validate();
			}
		}

		private void BrowseButton_Click(object sender, RoutedEventArgs e)
		{
			string text = PathBox.Text.Trim();
			string? text2 = null;
			try
			{
				// Starts in the typed folder, or in the folder of a typed file; malformed text
				// throws one of the caught exceptions and leaves null, giving an empty start
				// folder.
				text2 = (Directory.Exists(text) ? text : (File.Exists(text) ? Path.GetDirectoryName(text) : null));
			}
			catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
			{
			}
			if (_kind == TargetRequestKind.ImageFile)
			{
				OpenFileDialog openFileDialog = new OpenFileDialog
				{
					Title = Properties.Resources.TargetDialog_ImageFile_Title,
					Filter = Properties.Resources.TargetDialog_ImageFilter,
					CheckFileExists = true,
					Multiselect = false,
					InitialDirectory = (text2 ?? string.Empty)
				};
				// ShowDialog returns a nullable bool, so only an explicit true accepts the choice.
				if (openFileDialog.ShowDialog(this).GetValueOrDefault())
				{
					PathBox.Text = openFileDialog.FileName;
				}
			}
			else
			{
				OpenFolderDialog openFolderDialog = new OpenFolderDialog
				{
					Title = Properties.Resources.TargetDialog_Folder_Title,
					Multiselect = false,
					InitialDirectory = (text2 ?? string.Empty)
				};
				if (openFolderDialog.ShowDialog(this).GetValueOrDefault())
				{
					PathBox.Text = openFolderDialog.FolderName;
				}
			}
			PathBox.CaretIndex = PathBox.Text.Length;
		}

		private void ImageIndexCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (!_syncing)
			{
				Validate();
			}
		}

		/// <summary>Checks the typed path for the selected kind and toggles the OK button.</summary>
		private void Validate()
		{
			string text = PathBox.Text.Trim();
			string? message = null;
			bool canUse = false;
			bool isVirtualDisk = false;
			// An empty path shows no message but leaves the button disabled.
			if (text.Length > 0)
			{
				switch (_kind)
				{
					case TargetRequestKind.OfflineRoot:
						message = ValidateOfflineRoot(text);
						break;
					case TargetRequestKind.MountedFolder:
						message = ValidateMountedFolder(text);
						break;
					default:
						(message, isVirtualDisk) = ValidateImageFile(text);
						break;
				}
				// While a read is only queued, the message is null but no ImageIndexItem is
				// selected yet, so the button stays off.
				canUse = message == null && _readingPath == null && (_kind != TargetRequestKind.ImageFile || ImageIndexCombo.SelectedItem is ImageIndexItem);
			}
			LiveRegion.SetText(ErrorText, message, ErrorAnnounceDelay);
			ErrorLine.Visibility = ((message != null) ? Visibility.Visible : Visibility.Collapsed);
			VhdHint.Visibility = (((isVirtualDisk && message == null) ? true : false) ? Visibility.Visible : Visibility.Collapsed);
			// The index combo and read-only switch are frozen while a read is running.
			ReadOnlySwitch.IsEnabled = (ImageIndexCombo.IsEnabled = _readingPath == null);
			UseButton.IsEnabled = canUse;
		}

		private string? ValidateOfflineRoot(string path)
		{
			string? text = NormalizeFolder(path);
			// Requires the SOFTWARE hive file under Windows\System32\config; "C:" normalizes to
			// "C:\" first.
			if (text == null || !File.Exists(Path.Combine(text, "Windows", "System32", "config", "SOFTWARE")))
			{
				return string.Format(CultureInfo.CurrentCulture, Properties.Resources.TargetDialog_Error_NoWindows, (text == null) ? path : text);
			}
			if (!_isWindowsPE && IsRunningSystemRoot(text))
			{
				return string.Format(CultureInfo.CurrentCulture, Properties.Resources.TargetDialog_Error_RunningSystem, text);
			}
			return null;
		}

		private string? ValidateMountedFolder(string path)
		{
			string? folder = NormalizeFolder(path);
			// A detected mount passes even without a Windows\System32 folder; any other folder
			// needs one.
			bool value = folder != null && _mounts.Any((TargetItem item) => SamePath(PathOf(item), folder));
			if (folder == null || !(value || Directory.Exists(Path.Combine(folder, "Windows", "System32"))))
			{
				return string.Format(CultureInfo.CurrentCulture, Properties.Resources.TargetDialog_Error_NotMounted, folder ?? path);
			}
			return null;
		}

		/// <summary>Format checks first so mistakes show instantly; OS metadata is read when an image looks ready.</summary>
		private (string? Message, bool IsVirtualDisk) ValidateImageFile(string path)
		{
			string? text = NormalizePath(path);
			// Extension compared case-insensitively: "D:\img\install.WIM" gives ".wim".
			string text2 = ((text == null) ? string.Empty : Path.GetExtension(text).ToLowerInvariant());
			if (text2 == ".esd")
			{
				ClearImages();
				return (Properties.Resources.TargetDialog_Error_Esd, false);
			}
			if (text2 != ".wim" && text2 != ".vhd" && text2 != ".vhdx")
			{
				ClearImages();
				return (string.Format(CultureInfo.CurrentCulture, Properties.Resources.Image_UnsupportedFile, Path.GetFileName(path)), false);
			}
			// Checks run in order, extension then existence, so format mistakes show without
			// touching the disk.
			if (!File.Exists(text))
			{
				ClearImages();
				return (string.Format(CultureInfo.CurrentCulture, Properties.Resources.TargetDialog_Error_FileMissing, text), false);
			}
			bool flag = text2 == ".vhd" || text2 == ".vhdx";
			// Only a new path clears the old indexes and restarts the 400 ms timer, so repeated
			// validation of the same path does not requeue it.
			if (!SamePath(_readPath, text) && !SamePath(_pendingRead, text) && !SamePath(_readingPath, text))
			{
				ClearImages();
				_pendingRead = text;
				_readTimer.Stop();
				_readTimer.Start();
			}
			// A stored read error is shown only while the box still names the file it came from.
			if (SamePath(_readPath, text) && _readError != null)
			{
				return (_readError, flag);
			}
			return (null, flag);
		}

		/// <summary>Empties the detected images and shows none selected.</summary>
		private void ClearImages()
		{
			_readPath = null;
			_readError = null;
			// Clearing ItemsSource raises SelectionChanged; the guard keeps that from re-entering
			// Validate.
			if (ImageIndexCombo.ItemsSource != null)
			{
				_syncing = true;
				try
				{
					ImageIndexCombo.ItemsSource = null;
				}
				finally
				{
					_syncing = false;
				}
			}
		}

		private async void ReadTimer_Tick(object? sender, EventArgs e)
		{
			// The timer is used one-shot; each tick handles at most one read.
			_readTimer.Stop();
			// Only one read runs at a time; a path queued meanwhile is picked up when this read
			// finishes and restarts the timer.
			if (_readingPath != null)
			{
				return;
			}
			string? pendingRead = _pendingRead;
			if (pendingRead == null)
			{
				return;
			}
			_pendingRead = null;
			_readingPath = pendingRead;
			ReadingText.Visibility = Visibility.Visible;
			LiveRegion.Announce(ReadingText, () => _readingPath != null);
			// Re-validating now disables the button and index combo for the duration of the read.
			Validate();
			EngineResult<IReadOnlyList<ImageIndexInfo>> result;
			try
			{
				result = await _readImageIndexes(pendingRead);
			}
			catch (Exception ex)
			{
				Internals.Log?.Error(ex, "Reading the images of '{0}' failed", pendingRead);
				// The exception becomes a failed result with the generic image-info message, so
				// ApplyImages treats it like any failure.
				result = EngineResult<IReadOnlyList<ImageIndexInfo>>.Failed(TimeSpan.Zero, Properties.Resources.TargetDialog_Error_ImageInfo, ex, null);
			}
			_readingPath = null;
			ReadingText.Visibility = Visibility.Collapsed;
			// The result is dropped if another path was queued or the box changed; the restarted
			// timer then reads the queued path, or just returns if none is pending.
			if (_pendingRead != null || !SamePath(NormalizePath(PathBox.Text.Trim()), pendingRead))
			{
				_readTimer.Start();
				Validate();
			}
			else
			{
				ApplyImages(pendingRead, result);
				Validate();
			}
		}

		private void ApplyImages(string file, EngineResult<IReadOnlyList<ImageIndexInfo>> result)
		{
			// Recorded even on failure, so ValidateImageFile does not reread this file and returns
			// _readError instead.
			_readPath = file;
			_syncing = true;
			try
			{
				// Only a successful read with at least one index fills the combo, and it
				// preselects the first index.
				if (result.Success && result.Value is { Count: > 0 } infos)
				{
					List<ImageIndexItem> items = infos.Select((ImageIndexInfo info) => new ImageIndexItem(info)).ToList();
					_readError = null;
					ImageIndexCombo.ItemsSource = items;
					ImageIndexCombo.SelectedItem = items[0];
				}
				else
				{
					OperationOutcome outcome = result.Outcome;
					bool flag = outcome == OperationOutcome.NotSupported || outcome == OperationOutcome.Failed;
					// NotSupported and Failed outcomes show the engine's detail text, falling back
					// to the generic message; every other outcome shows the generic message.
					_readError = (flag ? (ItemTexts.DetailText(result.ErrorMessage, result.ErrorCode) ?? Properties.Resources.TargetDialog_Error_ImageInfo) : Properties.Resources.TargetDialog_Error_ImageInfo);
					ImageIndexCombo.ItemsSource = null;
					Internals.Log?.Info("The images of '{0}' could not be read: {1} {2}", file, result.Outcome, result.ErrorMessage);
				}
			}
			finally
			{
				_syncing = false;
			}
		}

		private void UseButton_Click(object sender, RoutedEventArgs e)
		{
			// Re-validates first, since the disk or read state may have changed since the button
			// was enabled.
			Validate();
			if (!UseButton.IsEnabled)
			{
				return;
			}
			string text = PathBox.Text.Trim();
			// Image targets carry the normalized file path, the selected index and the read-only
			// choice; folder targets get a trailing separator, no index and read-only false.
			Result = ((_kind == TargetRequestKind.ImageFile) ? new TargetRequest(_kind, NormalizePath(text) ?? text, (ImageIndexCombo.SelectedItem as ImageIndexItem)?.Index, ReadOnlySwitch.IsChecked.GetValueOrDefault()) : new TargetRequest(_kind, NormalizeFolder(text) ?? text, null, false));
			DialogResult = true;
		}

		private static string PathOf(TargetItem item)
		{
			// Known target types compare by their root or mount path; any other target falls back
			// to DisplayPath.
			return item.Target switch
			{
				OfflineWindowsTarget offlineWindowsTarget => offlineWindowsTarget.RootPath, 
				MountedImageTarget mountedImageTarget => mountedImageTarget.MountPath, 
				_ => item.Target.DisplayPath, 
			};
		}

		/// <summary>True when the folder is the running system's own drive.</summary>
		private static bool IsRunningSystemRoot(string root)
		{
			// For a system folder such as C:\Windows\System32 the root is "C:\", which SamePath
			// matches against "C:\" or "C:".
			string? pathRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
			if (!string.IsNullOrEmpty(pathRoot))
			{
				return SamePath(root, pathRoot);
			}
			return false;
		}

		/// <summary>Trims the quotes around a path and completes a bare drive letter.</summary>
		private static string? NormalizeFolder(string path)
		{
			string text = path.Trim().Trim('"');
			// A bare "D:" gets a separator because GetFullPath treats "D:" as the current
			// directory on that drive; "\"D:\"" therefore ends up as "D:\".
			if (text.Length == 2 && text[1] == ':' && char.IsLetter(text[0]))
			{
				text = text + Path.DirectorySeparatorChar;
			}
			string? text2 = NormalizePath(text);
			if (text2 != null)
			{
				return text2.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			}
			return null;
		}

		/// <summary>
		/// Makes a typed path absolute when possible: <c>..</c> segments are collapsed and
		/// a path that cannot be resolved yields null.
		/// </summary>
		private static string? NormalizePath(string path)
		{
			string text = path.Trim().Trim('"');
			if (text.Length == 0)
			{
				return null;
			}
			try
			{
				// Resolves relative paths against the process's current directory and collapses
				// ".." segments.
				return Path.GetFullPath(text);
			}
			catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
			{
				return null;
			}
		}

		/// <summary>Whether two Windows paths name the same location (case- and slash-insensitive, <c>..</c> aware).</summary>
		private static bool SamePath(string? first, string? second)
		{
			// Blank input never matches, so two empty paths are not treated as the same location.
			if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
			{
				return false;
			}
			// Unresolvable text is compared as typed; with trailing separators trimmed,
			// "c:\Mount\" equals "C:\mount".
			string text = (NormalizePath(first) ?? first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			string value = (NormalizePath(second) ?? second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			return string.Equals(text, value, StringComparison.OrdinalIgnoreCase);
		}
	}
}
