/*
 * Builds the confirmation step of the duplicate clean-up from a plan and the chosen action. It
 * lists each file's original path, shows a headline with the action name, file count and formatted
 * size, and shows a consequence text and a warning about cloud or program files. It also sets the
 * confirm button's text. The static text helpers depend only on their arguments, so they can build
 * the same strings outside the dialog. Closing with Confirm gives a true dialog result, and Cancel
 * gives false.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Collections.Generic;

using MelsaRa.Shared.Lib.UI.Support;

using MelsaRa.DiskCommander.WinApp.Logic.Duplicates;
using MelsaRa.DiskCommander.WinApp.ViewModels;

namespace MelsaRa.DiskCommander.WinApp.Dialogs
{
    /// <summary>The second step of the duplicate clean-up: the list of what is about to be
    /// acted on, and the explicit confirmation.</summary>
    public partial class CleanUpConfirmDialog : Window
    {
        /// <param name="plan">The files about to be acted on.</param>
        /// <param name="action">The chosen clean-up, which decides both the verb and the consequence text.</param>
        public CleanUpConfirmDialog(DuplicateCleanUpPlan plan, DuplicatesCleanUpAction action)
        {
            InitializeComponent();
            WindowEx.CenterWindow(this);

            // Cast requires every element of the plan to be a FileObject; only the original paths
            // are shown.
            List<string> paths = plan.GetAllFiles().Cast<FileObject>().Select(@file => @file.OriginalPath).ToList();
            FileList.ItemsSource = paths;

            // "N0" groups digits and drops decimals, so 12345 becomes "12,345" under an English
            // culture.
            string count = plan.FileCount.ToString("N0", CultureInfo.CurrentCulture);
            string bytes = DuplicatesWizardVM.FormatBytesText(plan.TotalBytes);

            // The resource receives the action name, count and size as placeholders 0, 1 and 2.
            HeadlineText.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.Dup_Confirm_Head, ActionName(action), count, bytes);
            ConsequenceText.Text = ConsequenceFor(action);

            // The plan's files are listed a second time here so the warning can inspect each
            // FileObject's flags and name.
            string warning = WarningFor(plan.GetAllFiles().Cast<FileObject>().ToList());
            WarningText.Text = warning;
            // An empty warning collapses the block, so no blank line is shown when there are no
            // cloud or program files.
            WarningText.Visibility = warning.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            ConfirmButton.Content = CommitText(action, count, bytes);
            // The footer reuses the same formatted count and size as the headline.
            CountText.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.Dup_Footer_Selected, count, bytes);
        }

        /// <summary>Warns about cloud-placeholder and program files in the batch. Shown for
        /// every action.</summary>
        internal static string WarningFor(IReadOnlyCollection<FileObject> files)
        {
            // Cloud placeholders are found by a flag, and program files by name alone, so one file
            // can add to both counts.
            int cloud = files.Count(file => file.IsCloudObject);
            int programs = files.Count(file => OwnedLocations.IsProgramFile(file.Name));

            var lines = new List<string>();
            if (cloud > 0)
            {
                lines.Add(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Dup_Confirm_Cloud, cloud.ToString("N0", CultureInfo.CurrentCulture)));
            }
            if (programs > 0)
            {
                lines.Add(string.Format(CultureInfo.CurrentCulture, Properties.Resources.Dup_Confirm_ProgramFiles, programs.ToString("N0", CultureInfo.CurrentCulture)));
            }
            // Lines are joined only when present. With 2 cloud files and no program files, the
            // result is one line. With neither, it is an empty string.
            return string.Join(Environment.NewLine, lines);
        }

        public static string CommitText(DuplicatesCleanUpAction action, string count, string bytes)
        {
            // Known actions put only the count into the button text. Any other value falls to the
            // default, which also includes the size.
            return action switch
            {
                DuplicatesCleanUpAction.ReplaceWithHardlinks => string.Format(Properties.Resources.DuplicatesWizard_Commit_Hardlink, count),
                DuplicatesCleanUpAction.MoveToFolder => string.Format(Properties.Resources.DuplicatesWizard_Commit_Move, count),
                DuplicatesCleanUpAction.DeletePermanently => string.Format(Properties.Resources.DuplicatesWizard_Commit_Permanent, count),
                DuplicatesCleanUpAction.Mark => string.Format(Properties.Resources.Dup_Commit_Mark, count),
                _ => string.Format(Properties.Resources.DuplicatesWizard_CleanUpButton, count, bytes)
            };
        }

        public static string ActionName(DuplicatesCleanUpAction action)
        {
            // Any action not listed, such as recycling, gets the recycle name.
            return action switch
            {
                DuplicatesCleanUpAction.ReplaceWithHardlinks => Properties.Resources.DuplicatesWizard_Action_Hardlink,
                DuplicatesCleanUpAction.MoveToFolder => Properties.Resources.DuplicatesWizard_Action_Move,
                DuplicatesCleanUpAction.DeletePermanently => Properties.Resources.DuplicatesWizard_Action_Permanent,
                DuplicatesCleanUpAction.Mark => Properties.Resources.Dup_Action_Mark,
                _ => Properties.Resources.DuplicatesWizard_Action_Recycle
            };
        }

        /// <summary>
        /// Mark shows no consequence text, since it leaves the files in place.
        /// </summary>
        private static string ConsequenceFor(DuplicatesCleanUpAction action)
        {
            // The default branch pairs with ActionName's recycle fallback, so an unlisted action
            // gets the recycle consequence text.
            return action switch
            {
                DuplicatesCleanUpAction.ReplaceWithHardlinks => Properties.Resources.DuplicatesWizard_Action_Hardlink_Desc,
                DuplicatesCleanUpAction.MoveToFolder => Properties.Resources.DuplicatesWizard_Action_Move_Desc,
                DuplicatesCleanUpAction.DeletePermanently => Properties.Resources.DuplicatesWizard_Action_Permanent_Desc,
                DuplicatesCleanUpAction.Mark => string.Empty,
                _ => Properties.Resources.DuplicatesWizard_Action_Recycle_Desc
            };
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog and passes true back to
            // the caller.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
