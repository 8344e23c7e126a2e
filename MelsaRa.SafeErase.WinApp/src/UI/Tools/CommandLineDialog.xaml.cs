/*
 * Runs the bundled command-line utility with "--help" and shows whatever it prints. The
 * constructor sets the localized labels and a loading placeholder, then replaces the placeholder
 * with ReadHelp's result once the window has loaded. ReadHelp catches its own failures and returns
 * a failure string instead, so the dialog always ends up with some text. IsAvailable lets other
 * pages check that the executable exists before offering this dialog.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MelsaRa.SafeErase.Function.Configuration;
using MelsaRa.SafeErase.Function.Utilities.Common;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.WinApp.UI.Tools;

/// <summary>
/// Shows the bundled command-line utility's own command-line help. Reading it from
/// the executable itself keeps this dialog in sync whenever new commands are added.
/// </summary>
public partial class CommandLineDialog : Window
{
    public CommandLineDialog()
    {
        InitializeComponent();
        CopyButton.Content = Strings.Tools_Copy;
        CloseButton.Content = Strings.Tools_Close;
        IntroText.Text = string.Format(Strings.Tools_CommandLine_Intro,
            Path.GetFileName(ExecutablePath));
        HelpText.Text = Strings.Tools_CommandLine_Loading;
        // ReadHelp runs on a pool thread because it can block for up to ten seconds. The await
        // resumes on the UI thread, so setting HelpText here needs no dispatching.
        Loaded += async (_, _) => HelpText.Text = await Task.Run(ReadHelp);
    }

    /// <summary>
    /// Expected in the application's base directory, named after the command-line utility.
    /// </summary>
    public static string ExecutablePath => Path.Combine(
        AppContext.BaseDirectory,
        SharedGlobals.CommandLineBaseName + ".exe");

    public static bool IsAvailable => File.Exists(ExecutablePath);

    private static string ReadHelp()
    {
        try
        {
            // Redirecting output requires UseShellExecute to be false, and CreateNoWindow keeps
            // the console from flashing up.
            var startInfo = new ProcessStartInfo(ExecutablePath, "--help")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return Strings.Tools_CommandLine_Failed;
            }

            // Reading starts before the wait, so the child can keep writing while this thread
            // blocks on its exit.
            var output = process.StandardOutput.ReadToEndAsync();
            var timeOut = 10_000; // milliseconds.
            // If the utility has not exited within the limit, it is killed and the failure text is
            // shown.
            if (!process.WaitForExit(timeOut))
            {
                process.Kill();
                return Strings.Tools_CommandLine_Failed;
            }

            // Output that is empty or only whitespace counts as a failure.
            var text = output.Result.Trim();
            return text.Length > 0 ? text : Strings.Tools_CommandLine_Failed;
        }
        catch (Exception ex)
        {
            CommonUtilities.LogException(ex);
            return Strings.Tools_CommandLine_Failed;
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard access can throw when another process holds the clipboard. The error is
            // only logged, and the user sees no message.
            Clipboard.SetText(HelpText.Text);
        }
        catch (Exception ex)
        {
            CommonUtilities.LogException(ex);
        }
    }
}
