/*
 * Asks whether to cancel running analysis scans and, when more than one scan is running, offers
 * the choice of cancelling for the current drive or for all drives. The caller shows the dialog
 * modally and then reads CancelForCurrent and CancelForAll.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;

using MelsaRa.Shared.Lib.Base;
using MelsaRa.DiskImage.EAL.Lib;
using MelsaRa.Shared.Lib.UI.Support;




using Microsoft.Win32;
using MelsaRa.Shared.FileSystem;


namespace MelsaRa.DiskCommander.WinApp.Dialogs
{
    /// <summary>
    /// Interaktionslogik für CancelAnalysisDialog.xaml
    /// </summary>
    public partial class CancelAnalysisDialog : Window
    {
        /// <summary>
        /// Set only when the dialog closes; stays false unless OK is clicked with the current-drive
        /// option checked.
        /// </summary>
        public bool CancelForCurrent { get; private set; }
        public bool CancelForAll { get; private set; }

        public CancelAnalysisDialog(int numberOfScansRunning)
        {
            InitializeComponent();
            WindowEx.CenterWindow(this);
            // Runs after InitializeComponent because it writes to named XAML elements that exist
            // only once the component is loaded.
            Init(numberOfScansRunning);
        }

        private void Init(int numberOfScansRunning)
        {
            // A count of 1 or less, including 0, takes the single-scan branch and hides the
            // per-drive choices.
            if (numberOfScansRunning > 1)
            {
                this.CancelAnalysisDialog_Panel.Visibility = Visibility.Visible;

                // The running count fills the resource's format placeholder, so 3 running scans
                // puts "3" into the message.
                this.MessageText.Text = String.Format(MelsaRa.DiskCommander.WinApp.Properties.Resources.CancelAnalysisDialog_Message_MultipleScans, numberOfScansRunning);
            }
            else
            {
                this.CancelAnalysisDialog_Panel.Visibility = Visibility.Collapsed;

                this.MessageText.Text = MelsaRa.DiskCommander.WinApp.Properties.Resources.CancelAnalysisDialog_Message_SingleScan;
            }
        }

        //
        // Events
        //
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // GetValueOrDefault turns an unchecked or indeterminate (null) state into false.
            this.CancelForCurrent = CancelAnalysisDialog_CurrentDrive.IsChecked.GetValueOrDefault();
            this.CancelForAll = CancelAnalysisDialog_AllDrives.IsChecked.GetValueOrDefault();

            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing both flags means a false dialog result always comes with both choices
            // false.
            this.CancelForCurrent = false;
            this.CancelForAll = false;

            DialogResult = false;
            Close();
        }
    }
}
