using MelsaRa.DiskCommander.LibEngine;
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.DiskStat.WinApp.Logic;
using MelsaRa.DiskStat.WinApp.Helpers;
using System.Resources;
using System.Windows.Navigation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Strings = MelsaRa.DiskStat.WinApp.Properties.Resources;

namespace MelsaRa.DiskStat.WinApp.UI.Controls
{
	/// <summary>
	/// The status bar of the application
	/// </summary>
	public partial class StatusBarControl : UserControl
	{
		public static readonly DependencyProperty IsUpdateAvailableProperty = DependencyProperty.Register("IsUpdateAvailable", typeof(bool?), typeof(StatusBarControl));
		private const int MaxDrivesToDisplay = 3;

		private readonly DispatcherTimer _ellipsisTimer;
		private int _ellipsisState;

		private string? _baseStatusMessage;
		private bool _isProcessing;

		public bool? IsUpdateAvailable
		{
			get { return (bool?)GetValue(IsUpdateAvailableProperty); }
			set
			{
				SetValue(IsUpdateAvailableProperty, value);
				// The CLR setter is the only path that refreshes the bars; a value set through
				// binding or SetValue directly skips UpdateStatus.
				this.UpdateStatus();
			}
		}

		public StatusBarControl()
		{
			this.InitializeComponent();
			// Runs before the timer is created; it only touches the three status bars, so the
			// unassigned timer is not reached here.
			this.UpdateStatus();
			
			// Subscribe to application state changes (singleton, subscribe once)
			ApplicationStateManager.Instance.StateChanged += OnApplicationStateChanged;
			
			// Initialize animated ellipsis timer
			_ellipsisTimer = new DispatcherTimer(DispatcherPriority.Background)
			{
				Interval = TimeSpan.FromMilliseconds(500)
			};
			_ellipsisTimer.Tick += OnEllipsisTimerTick;
			
			// Subscribe to Unloaded event to clean up timer
			this.Unloaded += OnControlUnloaded;
			
			// Initialize with current state
			UpdateStatusFromApplicationState(ApplicationStateManager.Instance.CurrentState);
		}

		/// <summary>
		/// Only the timer is released here; the StateChanged subscription on the singleton stays
		/// attached after unload.
		/// </summary>
		private void OnControlUnloaded(object sender, RoutedEventArgs e)
		{
			// Clean up timer when control is unloaded
			if (_ellipsisTimer != null)
			{
				_ellipsisTimer.Stop();
				_ellipsisTimer.Tick -= OnEllipsisTimerTick;
			}
		}

		private void OnApplicationStateChanged(object? sender, ApplicationStateInfo stateInfo)
		{
			// Always update StatusText from application state
			UpdateStatusFromApplicationState(stateInfo);
		}

		private void OnEllipsisTimerTick(object? sender, EventArgs e)
		{
			// Guard: only run while loaded and a long-running state is active
			if (!this.IsLoaded || !_isProcessing || string.IsNullOrEmpty(_baseStatusMessage))
			{
				_ellipsisTimer.Stop();
				SetStatusDotsVisibility(false);
				return;
			}

			// Cycle through ellipsis states: 0 = ".", 1 = "..", 2 = "...", then back to 0
			_ellipsisState = (_ellipsisState + 1) % 3;
			
			// Update status text with new ellipsis
			UpdateStatusTextWithEllipsis();
		}

		private void UpdateStatusTextWithEllipsis()
		{
			if (string.IsNullOrEmpty(_baseStatusMessage))
				return;

			// Determine ellipsis string based on state
			string ellipsis = _ellipsisState switch
			{
				0 => ".",     // One dot
				1 => "..",    // Two dots
				2 => "...",   // Three dots
				_ => "..."
			};

			// Update StatusText with static message only (ellipsis goes in StatusTextDots below)
			StatusText.Text = _baseStatusMessage;
			
			// Update StatusTextDots with animated ellipsis
			StatusTextDots.Text = " " + ellipsis;
		}

		private void UpdateStatusFromApplicationState(ApplicationStateInfo stateInfo)
		{
			if (stateInfo == null)
				return;

			string? statusMessage = null;
			bool isProcessing = false;

			switch (stateInfo.State)
			{
				case ApplicationState.Idle:
					// Check if analysis was cancelled
					if (stateInfo.WasCancelled)
					{
						statusMessage = Strings.StatusBar_AnalysisCancelled;
					}
					else if (stateInfo.LastAnalysisCompletedTime.HasValue)
					{
						string? timeAgo = TimeFormatter.FormatTimeAgo(stateInfo.LastAnalysisCompletedTime);
						// When the elapsed time yields no text, the state shows as plain ready
						// instead of a half-filled "finished" message.
						if (!string.IsNullOrEmpty(timeAgo))
						{
							string? drivesText = FormatDrivesList(stateInfo.Drives);
							// An empty drive list falls back to the message without drives rather
							// than formatting an empty slot.
							if (!string.IsNullOrEmpty(drivesText))
							{
								statusMessage = string.Format(Strings.StatusBar_AnalysisFinishedWithDrives, drivesText, timeAgo);
							}
							else
							{
								statusMessage = string.Format(Strings.StatusBar_AnalysisFinished, timeAgo);
							}
						}
						else
						{
							statusMessage = Strings.StatusBar_Ready;
						}
					}
					else
					{
						// Show "Ready" when idle
						statusMessage = Strings.StatusBar_Ready;
					}
					isProcessing = false;
					break;

				case ApplicationState.Scanning:
					string? drivesDescriptionScanning = FormatDrivesList(stateInfo.Drives);
					if (stateInfo.QueuedCount > 0)
					{
						statusMessage = string.Format(Strings.StatusBar_ScanningWithQueue, drivesDescriptionScanning, stateInfo.QueuedCount);
					}
					else
					{
						statusMessage = string.Format(Strings.StatusBar_Scanning, drivesDescriptionScanning);
					}
					isProcessing = true;
					break;

				case ApplicationState.Analyzing:
					string? drivesDescriptionAnalyzing = FormatDrivesList(stateInfo.Drives);
					if (stateInfo.QueuedCount > 0)
					{
						statusMessage = string.Format(Strings.StatusBar_AnalyzingWithQueue, drivesDescriptionAnalyzing, stateInfo.QueuedCount);
					}
					else
					{
						statusMessage = string.Format(Strings.StatusBar_Analyzing, drivesDescriptionAnalyzing);
					}
					isProcessing = true;
					break;

				case ApplicationState.SearchingDuplicates:
					string? drivesDescriptionDuplicates = FormatDrivesList(stateInfo.Drives);
					statusMessage = string.Format(Strings.StatusBar_SearchingDuplicates, drivesDescriptionDuplicates);
					isProcessing = true;
					break;

				case ApplicationState.Searching:
					// Missing scope and pattern are replaced so string.Format always receives both
					// arguments.
					string searchScope = stateInfo.SearchScope ?? Strings.StatusBar_SearchScope_CurrentFolder;
					statusMessage = string.Format(Strings.StatusBar_Searching, stateInfo.SearchPattern ?? "", searchScope);
					isProcessing = true;
					break;

				case ApplicationState.FileOperation:
					statusMessage = string.Format(Strings.StatusBar_FileOperation, stateInfo.OperationType ?? "Operation");
					isProcessing = true;
					break;
			}

			// Store base status message and processing state
			_baseStatusMessage = statusMessage;
			_isProcessing = isProcessing;

			// Update status text and manage animated ellipsis
			if (!string.IsNullOrEmpty(statusMessage))
			{
				// The timer is started only when not already running, so consecutive processing
				// states (e.g. Scanning then Analyzing) keep the current dot phase instead of
				// restarting at one dot.
				if (isProcessing)
				{
					// Start animated ellipsis for processing states
					if (!_ellipsisTimer.IsEnabled)
					{
						_ellipsisState = 0;
						_ellipsisTimer.Start();
						
						// Show animated ellipsis container
						SetStatusDotsVisibility(true);
					}
					// Update text with current ellipsis state
					UpdateStatusTextWithEllipsis();
				}
				else
				{
					// Stop ellipsis for non-processing states
					_ellipsisTimer.Stop();
					
					// Hide animated ellipsis container
					SetStatusDotsVisibility(false);
					
					// Set static text only
					StatusText.Text = statusMessage;
				}
				
				StatusItems.Visibility = Visibility.Visible;
			}
			else
			{
				// Stop ellipsis when no status
				_ellipsisTimer.Stop();
				
				// Hide animated ellipsis container
				SetStatusDotsVisibility(false);
				
				StatusItems.Visibility = Visibility.Collapsed;
			}
		}

		private void SetStatusDotsVisibility(bool visible)
		{
			StatusTextDotsGrid.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// Returns "" rather than null for no drives, so string.Format callers get an empty
		/// placeholder. Example with five drives: "C:, D:, E:, ..."; exactly three drives show all
		/// three with no ellipsis.
		/// </summary>
		private string? FormatDrivesList(List<string>? drives)
		{
			if (drives == null || drives.Count == 0)
				return "";

			if (drives.Count == 1)
				return drives[0];

			// Show up to MaxDrivesToDisplay drives, then ellipsis
			string drivesToShow = string.Join(", ", drives.Take(MaxDrivesToDisplay));
			if (drives.Count > MaxDrivesToDisplay)
				return $"{drivesToShow}, ...";

			return drivesToShow;
		}

		/// <summary>
		/// A null IsUpdateAvailable shows the normal bar; true or false replaces it entirely with
		/// the matching update bar, so the item counts are hidden once any update result is set.
		/// </summary>
		private void UpdateStatus()
		{
			if (!IsUpdateAvailable.HasValue)
			{
				this.StatusBar_Normal.Visibility = Visibility.Visible;
				this.StatusBar_UpdateNotAvailable.Visibility = Visibility.Collapsed;
				this.StatusBar_UpdateAvailable.Visibility = Visibility.Collapsed;
				return;
			}

			this.StatusBar_Normal.Visibility = Visibility.Collapsed;

			if (IsUpdateAvailable == false)
			{
				this.StatusBar_UpdateAvailable.Visibility = Visibility.Collapsed;
				this.StatusBar_UpdateNotAvailable.Visibility = Visibility.Visible;
				return;
			}

			if (IsUpdateAvailable == true)
			{
				this.StatusBar_UpdateNotAvailable.Visibility = Visibility.Collapsed;
				this.StatusBar_UpdateAvailable.Visibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// Shows either the text1 if the number is 0 or 1 or textN
		/// </summary>
		/// <param name="text1"></param>
		/// <param name="textN"></param>
		/// <param name="number"></param>
		/// <returns></returns>
		private string FormatDependingOnNumber(string text1, string textN, long number)
		{
			if (number <= 1) return text1;

			return string.Format(textN, Converter.PrettyNumberConverter(number));
		}

		public void Show(long? visibleItems, long? selectedItems, string? analysisStatusMessage = null, string? duplicateSearchStatusMessage = null)
		{
			// Update status message if provided
			if (!string.IsNullOrEmpty(analysisStatusMessage) || !string.IsNullOrEmpty(duplicateSearchStatusMessage))
			{
				ShowStatus(analysisStatusMessage, duplicateSearchStatusMessage);
			}
			// Must run after ShowStatus, because the separator before the visible count depends on
			// whether StatusItems is currently shown.
			ShowVisibleItems(visibleItems);
			ShowSelectedItems(selectedItems);
			ShowMarkedItems();
			Visibility = Visibility.Visible;
		}

		private void ShowVisibleItems(long? visibleItems)
		{
			// Null, zero or negative counts collapse the item instead of showing a count.
			if ((visibleItems != null) && (visibleItems > 0))
			{
				VisibleItemsText.Text = FormatDependingOnNumber(Strings.StatusBar_Items_1, Strings.StatusBar_Items_N, (long)visibleItems);
				VisibleItems.Visibility = Visibility.Visible;
				// Prevents a leading separator when the status text is collapsed.
				VisibleItemsSeparator.Visibility = (StatusItems.Visibility == Visibility.Visible) ? Visibility.Visible : Visibility.Collapsed;
			}
			else
			{
				VisibleItems.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Shows the specified status messages in the StatusText.
		/// The messages are concatenated when both are non-null/non-empty, separated by commas.
		/// </summary>
		/// <param name="analysisStatusMessage">Analysis status message, or null/empty to omit analysis status.</param>
		/// <param name="duplicateSearchStatusMessage">Duplicate search status message, or null/empty to omit duplicate search status.</param>
		private void ShowStatus(string? analysisStatusMessage, string? duplicateSearchStatusMessage)
		{
			string? statusMessageToShow = null;
			
			// Concatenate messages if both are non-null/non-empty, otherwise use the non-null/non-empty one
			if (!string.IsNullOrEmpty(analysisStatusMessage) && !string.IsNullOrEmpty(duplicateSearchStatusMessage))
			{
				statusMessageToShow = $"{analysisStatusMessage}, {duplicateSearchStatusMessage}";
			}
			else if (!string.IsNullOrEmpty(analysisStatusMessage))
			{
				statusMessageToShow = analysisStatusMessage;
			}
			else if (!string.IsNullOrEmpty(duplicateSearchStatusMessage))
			{
				statusMessageToShow = duplicateSearchStatusMessage;
			}
			
			// Show status if we have a message to show
			if (!string.IsNullOrEmpty(statusMessageToShow))
			{
				StatusText.Text = statusMessageToShow;
				StatusItems.Visibility = Visibility.Visible;
			}
			else
			{
				StatusItems.Visibility = Visibility.Collapsed;
			}
		}

		private void ShowSelectedItems(long? selectedItems)
		{
			if ((selectedItems != null) && (selectedItems > 0))
			{
				SelectedItems.Visibility = Visibility.Visible;
				SelectedItemsText.Text = FormatDependingOnNumber(Strings.StatusBar_SelectedItems_1, Strings.StatusBar_SelectedItems_N, (long)selectedItems);
			}
			else
			{
				SelectedItems.Visibility = Visibility.Collapsed;
			}
		}

		private void ShowMarkedItems()
		{
			// MarkedCount gates the whole block; if it is positive while all three kind counts are
			// zero, the marked text is formatted with an empty list.
			if (FileObject.MarkedCount > 0)
			{
				MarkedItems.Visibility = Visibility.Visible;
				string result = "";

				if (FileObject.MarkedVolumesCount > 0)
				{
					result = FormatDependingOnNumber(Strings.StatusBar_VolumesMarked_1, Strings.StatusBar_VolumesMarked_N, FileObject.MarkedVolumesCount);
				}

				if (FileObject.MarkedFoldersCount > 0)
				{
					// The separator is inserted only between parts, e.g. volumes and files marked
					// give "volumes{sep}files" with no leading or trailing separator.
					result += (result.Length > 0 ? Strings.StatusBar_ItemsMarked_Separator : "") + FormatDependingOnNumber(Strings.StatusBar_FoldersMarked_1, Strings.StatusBar_FoldersMarked_N, FileObject.MarkedFoldersCount);
				}

				if (FileObject.MarkedFilesCount > 0)
				{
					result += (result.Length > 0 ? Strings.StatusBar_ItemsMarked_Separator : "") + FormatDependingOnNumber(Strings.StatusBar_FilesMarked_1, Strings.StatusBar_FilesMarked_N, FileObject.MarkedFilesCount);
				}

				MarkedItemsText.Text = string.Format(Strings.StatusBar_ItemsMarked, result);

				var markedFilesSize = FileObject.MarkedFilesSize;
				if (markedFilesSize > 0)
				{
					// The cast to ulong is reached only for a positive size. With
					// MarkedStatsOnlyMinimum set the size is wrapped as a minimum, since the total
					// is then a lower bound.
					MarkedSizeText.Text = FileObject.MarkedStatsOnlyMinimum
						? string.Format(Strings.StatusBar_MinSelected, Converter.ConvertBytes((ulong)markedFilesSize, 2, true))
						: Converter.ConvertBytes((ulong)markedFilesSize, 2, true);
					MarkedSizeText.Visibility = Visibility.Visible;
					MarkedSizeSeparator.Visibility = Visibility.Visible;
				}
				else
				{
					MarkedSizeText.Visibility = Visibility.Collapsed;
					MarkedSizeSeparator.Visibility = Visibility.Collapsed;
				}
			}
			else
			{
				MarkedItems.Visibility = Visibility.Collapsed;
			}
		}

		/// <summary>
		/// Hides the status bar
		/// </summary>
		public void Hide()
		{
			// Hidden keeps the control's layout space, unlike Collapsed; Show restores Visible.
			this.Visibility = Visibility.Hidden;
		}

		private void Hyperlink_RequestNavigate(object? sender, RequestNavigateEventArgs e)
		{
			StatusBarControl.CheckForUpdatedVersion();
			e.Handled = true;
		}

		private void Hyperlink_RequestNavigate_Homepage(object? sender, RequestNavigateEventArgs e)
		{
			SharedGlobals.OpenHomePage();
			e.Handled = true;
		}

		private void StatusBar_UpdateAvailable_MouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
		{
		}

		private static void CheckForUpdatedVersion()
		{
		}
	}
}
