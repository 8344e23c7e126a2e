/*
 * Edits the shared current filter pattern in UserSettings and reports each change to the host
 * through UpdateFilterCallback. Focusing the text box hides the label and opens the main window's
 * filter options panel. Enter, the search button or the panel's close callback commit the text
 * through ExecuteSearch, and the reset button clears it. The label shows the committed pattern or
 * a localized placeholder, but only while neither the box nor the panel is active.
 */
using MelsaRa.DiskCommander.LibEngine.Configuration;
using MelsaRa.DiskStat.WinApp.Main;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelsaRa.DiskStat.WinApp.UI.Controls;

public partial class FilterControl : UserControl
{
    public Action<MelsaRa.DiskCommander.LibEngine.DataStructures.Filter>? UpdateFilterCallback;
    private bool HasTextboxFocus;
    /// <summary>
    /// Read on every access, so it is null until MainWindow.Instance exists, and the
    /// null-conditional calls that use it then do nothing.
    /// </summary>
    private Content? DiskStatContent => MainWindow.Instance?.DiskStatContent;

    public FilterControl()
    {
        InitializeComponent();
        UpdateLabelText();
    }

    private void UpdateLabelText()
    {
        // Skipped while editing or while the options panel is open, so the label stays hidden as
        // Filter_GotFocus left it.
        if (!HasTextboxFocus && !IsFilterOptionsControlVisible)
        {
            FilterLabel.Text = UserSettings.CurrentFilter.HasData ? UserSettings.CurrentFilter.Pattern : Properties.Resources.Navigation_Filter;
            // Shown only when the box is empty, so it works as placeholder text.
            FilterLabel.Visibility = string.IsNullOrEmpty(Filter.Text) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private bool IsFilterOptionsControlVisible => DiskStatContent?.IsFilterOptionsControlVisible ?? false;

    private void ShowFilterOptionsControl(bool show)
    {
        DiskStatContent?.ShowFilterOptionsControl(show);
        UpdateLabelText();
    }

    private void FilterOptionsControlCloseCallback(bool value)
    {
        ShowFilterOptionsControl(false);
        if (value)
        {
            ExecuteSearch();
        }
    }

    private void Filter_GotFocus(object sender, RoutedEventArgs e)
    {
        HasTextboxFocus = true;
        ToggleFilterIcon(true);
        FilterLabel.Visibility = Visibility.Hidden;
        ShowFilterOptionsControl(true);
    }

    private void Filter_LostFocus(object sender, RoutedEventArgs e)
    {
        HasTextboxFocus = false;
        UpdateLabelText();
        CheckForLostFocus();
    }

    private void ToggleFilterIcon(bool showSearch)
    {
        FilterSearch.Visibility = showSearch ? Visibility.Visible : Visibility.Collapsed;
        FilterReset.Visibility = !showSearch ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ExecuteSearch()
    {
        // Cleared first so the following label refresh is not suppressed by the focus flag.
        HasTextboxFocus = false;
        UserSettings.CurrentFilter.Pattern = Filter.Text;
        UpdateLabelText();
        if (UserSettings.CurrentFilter.HasData)
        {
            ToggleFilterIcon(false);
            // Storing a clone keeps the list entry a separate object from CurrentFilter, which
            // later edits reuse.
            SharedConfig.UserSettings.FilterList.AddFilter((MelsaRa.DiskCommander.LibEngine.DataStructures.Filter)UserSettings.CurrentFilter.Clone());
        }
        ShowFilterOptionsControl(false);
        UpdateFilterCallback?.Invoke(UserSettings.CurrentFilter);
        // Refreshed again because the first refresh is skipped while the options panel was still
        // visible.
        UpdateLabelText();
        ClearFocus(Filter);
    }

    private void ClearFocus(FrameworkElement frameworkElement)
    {
        // Clearing the scope's focused element as well as keyboard focus keeps the box from
        // regaining logical focus when its scope is reactivated.
        FocusManager.SetFocusedElement(FocusManager.GetFocusScope(frameworkElement), null);
        Keyboard.ClearFocus();
    }

    public void Reset()
    {
        Filter.Text = string.Empty;
        UserSettings.CurrentFilter.ClearPattern();
        ToggleFilterIcon(true);
        UpdateFilterCallback?.Invoke(UserSettings.CurrentFilter);
        UpdateLabelText();
    }

    private void FilterSearch_Click(object sender, RoutedEventArgs e) => ExecuteSearch();

    private void FilterReset_Click(object sender, RoutedEventArgs e) => Reset();

    private void Filter_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter || e.Key == Key.Enter)
        {
            ExecuteSearch();
        }
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
    }

    private void FilterOptionsControl_LostFocus(object sender, RoutedEventArgs e)
    {
        CheckForLostFocus();
    }

    private void CheckForLostFocus()
    {
    }
}
