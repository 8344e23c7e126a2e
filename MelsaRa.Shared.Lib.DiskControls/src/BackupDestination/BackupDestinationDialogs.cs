using System.Linq;
using System.Windows;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination
{
    /// <summary>
    /// Single entry point for showing the add/edit dialogs. Callers stay free of
    /// the type-specific dialog classes and pass all parameters uniformly.
    /// </summary>
    public static class BackupDestinationDialogs
    {
        /// <summary>
        /// Shows the add-destination flow. If exactly one type remains after
        /// whitelist + feature-flag narrowing, it skips the type picker and
        /// goes straight to that type's dialog. Otherwise it shows the
        /// <see cref="AddBackupDestinationDialog"/> picker first so the user
        /// can choose.
        /// </summary>
        /// <param name="environment">The environment-specific implementations the dialogs depend on.</param>
        /// <param name="options">Optional dialog configuration; the defaults are used when omitted.</param>
        /// <param name="owner">The window that owns the dialog, if any.</param>
        /// <returns>The newly created destination, or <see langword="null"/> if cancelled.</returns>
        public static BackupDestination ShowAddFlow(
            IBackupDestinationEnvironment environment,
            BackupDestinationDialogOptions options = null,
            Window owner = null)
        {
            // A null options object is replaced by the defaults, so every later read can assume a
            // non-null instance.
            options ??= new BackupDestinationDialogOptions();
            var available = options.EffectiveTypes;

            // With exactly one type left, the picker would be a choice of one, so the flow opens
            // that type's dialog directly.
            if (available.Count == 1)
                return ShowAdd(available[0], environment, options, owner);

            // If no type survives narrowing, no dialog is shown at all. The caller gets the same
            // null as a cancel and cannot tell the two apart.
            if (available.Count == 0)
                return null;

            var picker = new AddBackupDestinationDialog(environment)
            {
                Options = options,
                Owner = owner,
            };
            // ShowDialog returns a nullable bool. Only an explicit true counts as confirmation;
            // false or null, for example from closing the window, yields null.
            return picker.ShowDialog() == true ? picker.NewDestination : null;
        }

        /// <summary>
        /// Shows only the dialog for a specific type. No picker step. Used by
        /// hosts whose UI explicitly chooses what to add.
        /// </summary>
        /// <param name="type">The destination type whose dialog should be shown.</param>
        /// <param name="environment">The environment-specific implementations the dialog depends on.</param>
        /// <param name="options">Optional dialog configuration; the defaults are used when omitted.</param>
        /// <param name="owner">The window that owns the dialog, if any.</param>
        /// <returns>The newly created destination, or <see langword="null"/> if cancelled.</returns>
        public static BackupDestination ShowAdd(
            BackupDestinationType type,
            IBackupDestinationEnvironment environment,
            BackupDestinationDialogOptions options = null,
            Window owner = null)
        {
            options ??= new BackupDestinationDialogOptions();
            // This checks only the edition and cloud policy, not the caller's AllowedTypes list. A
            // type outside that list can still be shown when a host asks for it by name here.
            if (!options.IsOffered(type))
                return null;

            switch (type)
            {
                // Only the local-folder dialog receives ProposedBackupSize, and only the cloud
                // dialogs receive ConnectionTestNote. The network-share dialog gets neither.
                case BackupDestinationType.LocalFolder:
                {
                    var dialog = new AddLocalFolderDialog(environment)
                    {
                        Owner = owner,
                        ShowSetAsPrimaryOption = options.AllowSetAsPrimary,
                        ProposedBackupSize = options.ProposedBackupSize,
                    };
                    return dialog.ShowDialog() == true ? dialog.Result : null;
                }
                case BackupDestinationType.NetworkShare:
                {
                    var dialog = new AddNetworkShareDialog(environment)
                    {
                        Owner = owner,
                        ShowSetAsPrimaryOption = options.AllowSetAsPrimary,
                    };
                    return dialog.ShowDialog() == true ? dialog.Result : null;
                }
                case BackupDestinationType.WebDav:
                {
                    var dialog = new AddWebDavDestinationDialog(environment)
                    {
                        Owner = owner,
                        ShowSetAsPrimaryOption = options.AllowSetAsPrimary,
                        ConnectionTestNote = options.ConnectionTestNote,
                    };
                    return dialog.ShowDialog() == true ? dialog.Result : null;
                }
                case BackupDestinationType.S3Compatible:
                {
                    var dialog = new AddS3DestinationDialog(environment)
                    {
                        Owner = owner,
                        ShowSetAsPrimaryOption = options.AllowSetAsPrimary,
                        ConnectionTestNote = options.ConnectionTestNote,
                    };
                    return dialog.ShowDialog() == true ? dialog.Result : null;
                }
                // An enum value not handled above gets no dialog and is reported as null, like a
                // cancel.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Shows the edit dialog for an existing destination. Type is selected
        /// from the existing destination's <see cref="BackupDestination.Type"/>,
        /// so this dispatches to the right per-type dialog automatically.
        /// </summary>
        /// <param name="existing">The destination being edited; its type selects the dialog.</param>
        /// <param name="environment">The environment-specific implementations the dialog depends on.</param>
        /// <param name="options">Optional dialog configuration; the defaults are used when omitted.</param>
        /// <param name="owner">The window that owns the dialog, if any.</param>
        /// <returns>A copy of <paramref name="existing"/> with the edits applied, or <see langword="null"/> if cancelled.</returns>
        public static BackupDestination ShowEdit(
            BackupDestination existing,
            IBackupDestinationEnvironment environment,
            BackupDestinationDialogOptions options = null,
            Window owner = null)
        {
            options ??= new BackupDestinationDialogOptions();
            // existing is dereferenced without a null check. Edit is not gated by IsOffered, so a
            // destination of a type the edition no longer offers can still be edited.
            switch (existing.Type)
            {
                case BackupDestinationType.LocalFolder:
                {
                    var dialog = new AddLocalFolderDialog(environment, existing)
                    {
                        Owner = owner,
                        ShowSetAsPrimaryOption = options.AllowSetAsPrimary,
                        ProposedBackupSize = options.ProposedBackupSize,
                    };
                    return dialog.ShowDialog() == true ? dialog.Result : null;
                }
                case BackupDestinationType.NetworkShare:
                {
                    var dialog = new AddNetworkShareDialog(environment, existing)
                    {
                        Owner = owner,
                        ShowSetAsPrimaryOption = options.AllowSetAsPrimary,
                    };
                    return dialog.ShowDialog() == true ? dialog.Result : null;
                }
                case BackupDestinationType.WebDav:
                {
                    var dialog = new AddWebDavDestinationDialog(environment, existing)
                    {
                        Owner = owner,
                        ShowSetAsPrimaryOption = options.AllowSetAsPrimary,
                        ConnectionTestNote = options.ConnectionTestNote,
                    };
                    return dialog.ShowDialog() == true ? dialog.Result : null;
                }
                case BackupDestinationType.S3Compatible:
                {
                    var dialog = new AddS3DestinationDialog(environment, existing)
                    {
                        Owner = owner,
                        ShowSetAsPrimaryOption = options.AllowSetAsPrimary,
                        ConnectionTestNote = options.ConnectionTestNote,
                    };
                    return dialog.ShowDialog() == true ? dialog.Result : null;
                }
                default:
                    return null;
            }
        }
    }
}
