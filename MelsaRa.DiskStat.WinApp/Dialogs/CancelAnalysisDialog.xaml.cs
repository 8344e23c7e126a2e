/*
 * Asks the user whether to cancel running disk analyses and records the answer. The constructor
 * picks the message, and it shows the choice panel only when more than one scan is running. OK
 * copies the two check states into CancelForCurrent and CancelForAll and closes with DialogResult
 * true. Cancel clears both and closes with false, so the properties hold the user's choice once
 * the window has closed.
 */
using MelsaRa.Shared.Lib.UI.Support;
using System.Windows;
using System.Windows.Controls;

namespace MelsaRa.DiskStat.WinApp.Dialogs;

public partial class CancelAnalysisDialog : Window
{
    public bool CancelForCurrent { get; private set; }
    public bool CancelForAll { get; private set; }

    public CancelAnalysisDialog(int numberOfScansRunning)
    {
        InitializeComponent();
        WindowEx.CenterWindow(this);
        Init(numberOfScansRunning);
    }

    private void Init(int numberOfScansRunning)
    {
        // With several scans the user picks current or all drives, and the count is formatted into
        // the message; a count of 0 or 1 takes the single-scan branch.
        if (numberOfScansRunning > 1)
        {
            this.CancelAnalysisDialog_Panel.Visibility = Visibility.Visible;
            this.MessageText.Text = string.Format(Properties.Resources.CancelAnalysisDialog_Message_MultipleScans,
                numberOfScansRunning);
        }
        else
        {
            this.CancelAnalysisDialog_Panel.Visibility = Visibility.Collapsed;
            this.MessageText.Text = Properties.Resources.CancelAnalysisDialog_Message_SingleScan;
        }
    }

    private void OKButton_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so an indeterminate state reads as false.
        CancelForCurrent = this.CancelAnalysisDialog_CurrentDrive.IsChecked.GetValueOrDefault();
        CancelForAll = this.CancelAnalysisDialog_AllDrives.IsChecked.GetValueOrDefault();
        this.DialogResult = true;
        this.Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        CancelForCurrent = false;
        CancelForAll = false;
        this.DialogResult = false;
        this.Close();
    }
}
