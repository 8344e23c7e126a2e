/*
 * Shows the progress of a long-running file copy or database dump that runs elsewhere and reports
 * through UpdateProgress. While the state is Running, the bar, current file and overall counts are
 * refreshed. Finished, Failed and Cancelled states each show a matching message, fill the bar and
 * swap the Cancel button for OK. Cancel only signals the CancellationTokenSource that this dialog
 * shares with the caller. The window stays open until the worker reports a final state and the
 * user presses OK.
 */
using System;
using System.Threading;
using System.Windows;
using MelsaRa.DiskStat.WinApp.Properties;
using MelsaRa.Shared.Lib.UI.Converter;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.DiskStat.WinApp.Dialogs
{
    public partial class ProgressDialog : Window
    {
        /// <summary>
        /// Snapshot passed to UpdateProgress. State decides whether the remaining fields are read
        /// at all; they are ignored in every state except Running.
        /// </summary>
        public class ProgressState
        {
            public enum StateType { Running, Finished, Cancelled, Failed };
            public StateType State { get; set; }
            public long MaxValue { get; set; }
            public long CurrentValue { get; set; }
            public string? CurrentFileName { get; set; }
            public ulong CurrentFileSize { get; set; }
            public int TotalFiles { get; set; }
            public int ProcessedFiles { get; set; }
            public int FailedFiles { get; set; }
        }
        private CancellationTokenSource? CancellationToken;
        private bool IsFileCopyOperation;

        public ProgressDialog(string title, CancellationTokenSource cancellationToken)
        {
            InitializeComponent();

            WindowEx.CenterWindow(this);

            Title = title;
            CancellationToken = cancellationToken;
            // The kind of operation is inferred by comparing the title with the file-copy resource
            // string. Any other title selects the database dump messages.
            IsFileCopyOperation = title == Properties.Resources.FileCopy_Title;
        }

        public void SetText(string text)
        {
            ExplanationText.Text = text;
        }

        public void SetCurrentFile(string? fileName, ulong fileSize = 0)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                CurrentFileText.Text = fileName;
                CurrentFileText.Visibility = Visibility.Visible;

                // A size of zero hides the size line, so a file with no known size shows only its
                // name.
                if (fileSize > 0)
                {
                    FileSizeText.Text = Converter.ConvertBytes(fileSize, 2, true);
                    FileSizeText.Visibility = Visibility.Visible;
                }
                else
                {
                    FileSizeText.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                CurrentFileText.Visibility = Visibility.Collapsed;
                FileSizeText.Visibility = Visibility.Collapsed;
            }
        }

        public void SetOverallProgress(int processedFiles, int totalFiles, int failedFiles = 0)
        {
            // For example, processed 5, total 10 and failed 2 give "5 / 10 (2 failed)". A total of
            // zero hides the line.
            if (totalFiles > 0)
            {
                string progressText = failedFiles > 0
                    ? $"{processedFiles} / {totalFiles} ({failedFiles} failed)"
                    : $"{processedFiles} / {totalFiles}";

                OverallProgressText.Text = progressText;
                OverallProgressText.Visibility = Visibility.Visible;
            }
            else
            {
                OverallProgressText.Visibility = Visibility.Collapsed;
            }
        }

        public void UpdateProgress(ProgressState progressState)
        {
            if (progressState.State == ProgressState.StateType.Finished)
            {
                // A finished run keeps the bar visible at full, whereas a failure or a
                // cancellation hides it.
                SetText(IsFileCopyOperation ? Properties.Resources.FileCopy_Finished : Properties.Resources.Database_DumpToFile_Finished);
                Stop(hideProgressBar: false);
            }
            else if (progressState.State == ProgressState.StateType.Failed)
            {
                SetText(IsFileCopyOperation ? Properties.Resources.FileCopy_Failed : Properties.Resources.Database_DumpToFile_Failed);
                Stop(hideProgressBar: true);
            }
            else if (progressState.State == ProgressState.StateType.Cancelled)
            {
                SetText(IsFileCopyOperation ? Properties.Resources.FileCopy_Cancelled : Properties.Resources.Database_DumpToFile_Finished_Cancelled);
                Stop(hideProgressBar: true);
            }
            else
            {
                // The maximum only grows. If the bar's maximum is 100 and a state reports 80, it
                // stays at 100; a later report of 150 raises it.
                if (progressState.MaxValue > ProgressBar.Maximum)
                {
                    ProgressBar.Maximum = progressState.MaxValue;
                }
                ProgressBar.Value = progressState.CurrentValue;

                // Update file details
                SetCurrentFile(progressState.CurrentFileName, progressState.CurrentFileSize);
                SetOverallProgress(progressState.ProcessedFiles, progressState.TotalFiles, progressState.FailedFiles);
            }
        }

        public void Stop(bool hideProgressBar)
        {
            // Filling the bar marks the end even when the last reported value was below the
            // maximum.
            ProgressBar.Value = ProgressBar.Maximum;
            if (hideProgressBar)
            {
                ProgressBar.Visibility = Visibility.Collapsed;
            }

            // Shows OK and hides Cancel, so the dialog can now be dismissed.
            UpdateButtons(false);
        }

        #region EventHandlers

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button prevents repeated cancel requests. The dialog stays open until
            // the worker reports the Cancelled state.
            CancelButton!.IsEnabled = false;
            CancellationToken?.Cancel();
        }
        #endregion EventHandlers

        #region Window Init

        /// <summary>Called at dialog load to set controls</summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Init();
        }

        /// <summary>Do some initialization</summary>
        private void Init()
        {
            // While running, only Cancel is offered.
            UpdateButtons(true);
        }

        #endregion Window Init

        #region Local Methods

        private void UpdateButtons(bool cancelVisible)
        {
            // OK and Cancel are always mutually exclusive: exactly one of them is visible.
            OKButton!.Visibility = cancelVisible ? Visibility.Collapsed : Visibility.Visible;
            CancelButton!.Visibility = cancelVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion Local Methods
    }
}
