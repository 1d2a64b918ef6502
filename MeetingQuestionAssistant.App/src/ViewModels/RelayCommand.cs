/*
 * Wraps a parameterless action as an ICommand and ignores the command parameter. With no
 * predicate, the command can always execute. CanExecuteChanged fires only when
 * RaiseCanExecuteChanged is called.
 */
using System.Windows.Input;

namespace MeetingQuestionAssistant.App.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// The predicate is evaluated on every query, and a null predicate yields true.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    public void RaiseCanExecuteChanged() =>
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
