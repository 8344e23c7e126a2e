using System.Windows;
using MelsaRa.Shared.Lib.UI.Dialogs;
using R = MelsaRa.Shared.Lib.Products.Properties.Resources;

namespace MelsaRa.Shared.Lib.Products.Interaction;

/// <summary>What <see cref="ToolManager"/> asks the user and tells him.</summary>
public interface IToolInteraction
{
    /// <summary>Whether the tool, not installed yet, may be downloaded and installed now.</summary>
    bool ConfirmInstall(ToolDefinition tool);

    /// <summary>Tells that the tool could not be installed or started.</summary>
    void ShowFailure(ToolDefinition tool, string message);
}

/// <summary>The tool manager's questions and reports as message boxes, titled by the host.</summary>
public sealed class ToolMessageBoxInteraction : IToolInteraction
{
    private readonly Func<string> _caption;

    public ToolMessageBoxInteraction(Func<string> caption)
    {
        _caption = caption ?? throw new ArgumentNullException(nameof(caption));
    }

    public bool ConfirmInstall(ToolDefinition tool) =>
        OnUiThread(() => MessageBoxEx.Show(string.Format(R.Tool_ConfirmInstall, tool.ProductName), _caption(),
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);

    public void ShowFailure(ToolDefinition tool, string message) =>
        OnUiThread(() => MessageBoxEx.Show(message, _caption(), MessageBoxButton.OK, MessageBoxImage.Warning));

    private static T OnUiThread<T>(Func<T> show)
    {
        var dispatcher = Application.Current?.Dispatcher;
        return dispatcher is null || dispatcher.CheckAccess() ? show() : dispatcher.Invoke(show);
    }
}
