/*
 * Whether the password dialog sets a new password or checks an existing one.
 */
namespace MelsaRa.Shared.Lib.DiskControls.Dialogs;

public enum PasswordDialogMode
{
    Create,
    Verify
}
