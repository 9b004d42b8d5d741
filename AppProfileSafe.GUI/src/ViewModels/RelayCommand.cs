/*
 * Wraps a delegate, plus an optional predicate, as a WPF command.
 */
using System.Windows.Input;

namespace AppProfileSafe.GUI.ViewModels;

/// <summary>
/// ICommand that runs a delegate; CanExecute is re-queried by WPF's CommandManager.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>
    /// Handlers go straight onto CommandManager.RequerySuggested, so WPF's own requery prompts are
    /// what make bound controls ask CanExecute again.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// Without a predicate, the command can always run.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}
