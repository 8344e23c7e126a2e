using System;
using System.Windows;
using MelsaRa.Shared.Lib.DiskControls.Properties;
using MelsaRa.Shared.Lib.UI.Support;

namespace MelsaRa.Shared.Lib.DiskControls.BackupDestination;

/// <summary>
/// Provides a modal dialog that allows the user to select a backup destination path through an
/// embedded editor control.
/// </summary>
/// <remarks>The dialog automatically updates the OK button's enabled state based on the editor's validity,
/// and closes with a positive DialogResult when the user confirms a valid destination.</remarks>
public partial class DestinationPathDialog
{
    private readonly SelectTargetFileControl _editor;

    public DestinationPathDialog(SelectTargetFileControl editor, Action onEditorChanged)
    {
        InitializeComponent();
        this.CenterWindow();

        _editor = editor;
        // Validity is re-read on every editor change, so the OK button follows the editor. The
        // caller's hook runs only after the button state is set.
        _editor.UpdateButtonsCallback = () =>
        {
            OKButton.IsEnabled = _editor.IsValid;
            onEditorChanged?.Invoke();
        };

        EditorHost.Content = _editor;
        // Sets the starting state, because the callback fires only on later changes.
        OKButton.IsEnabled = _editor.IsValid;
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        // Checked again here, so a click never closes the dialog while the destination is invalid.
        if (!_editor.IsValid)
            return;

        this.DialogResult = true;
    }
}
