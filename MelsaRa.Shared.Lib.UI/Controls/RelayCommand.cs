using System.Windows.Input;

namespace MelsaRa.Shared.Lib.UI.Controls;

/// <summary>A command that runs an action; it can always run.</summary>
public class RelayCommand : ICommand
{
    private readonly Action _execute;

    public RelayCommand(Action execute)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    }

    public event EventHandler? CanExecuteChanged
    {
        // Handlers go to CommandManager.RequerySuggested; since CanExecute is always true, a
        // requery never changes the result.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute();
}
