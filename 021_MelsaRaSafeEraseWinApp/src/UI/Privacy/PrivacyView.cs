using System.Diagnostics;
using System.Windows;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Tasks;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.Shared.Lib.UI.Dialogs;

namespace MelsaRa.SafeErase.WinApp.UI.Privacy;

/// <summary>The trace groups of the privacy functions.</summary>
public enum PrivacySection
{
    BrowserData,
    WindowsData,
}

/// <summary>What the privacy functions need before erasing traces.</summary>
public static class PrivacyView
{
    /// <summary>The browsers whose traces the browser tasks erase: their name in the task names, and their process.</summary>
    private static readonly (string Name, string Process)[] Browsers =
    [
        ("Microsoft Edge", "msedge"),
        ("Google Chrome", "chrome"),
        ("Mozilla Firefox", "firefox"),
    ];

    /// <summary>The processes of the browsers whose traces the tasks erase (the whole browser group counts for all).</summary>
    public static IReadOnlyList<string> BrowserProcessesOf(IEnumerable<BaseTask> tasks)
    {
        List<BaseTask> list = [.. tasks];
        return [.. Browsers.Where(browser => list.Any(task => task is DeleteInternetFilesTask
                || task.Parent is DeleteInternetFilesTask && task.Name.StartsWith(browser.Name, StringComparison.OrdinalIgnoreCase)))
            .Select(browser => browser.Process)];
    }

    /// <summary>
    /// A browser keeps its files open while it runs, so its traces cannot be erased. Asks the user
    /// to let the running browsers be closed, and closes them; false when the user declines.
    /// </summary>
    public static async Task<bool> CloseRunningProgramsAsync(IEnumerable<BaseTask> tasks)
    {
        List<Process> running = [.. BrowserProcessesOf(tasks).SelectMany(Process.GetProcessesByName)];
        if (running.Count == 0)
        {
            return true;
        }

        string names = string.Join(", ", running.Select(process => process.ProcessName).Distinct(StringComparer.OrdinalIgnoreCase));
        if (MessageBoxEx.Show($"These programs must be closed before their traces can be erased: {names}. Close them now? Unsaved data in them is lost.",
                SharedGlobals.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question, false) != MessageBoxResult.Yes)
        {
            return false;
        }

        await Task.Run(() =>
        {
            foreach (Process process in running)
            {
                try
                {
                    if (!process.HasExited && !(process.CloseMainWindow() && process.WaitForExit(10_000)))
                    {
                        process.Kill(true);
                        process.WaitForExit(5_000);
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    CommonUtilities.LogException(ex);
                }
                finally
                {
                    process.Dispose();
                }
            }
        });
        return true;
    }
}
