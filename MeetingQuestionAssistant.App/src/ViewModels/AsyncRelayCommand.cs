/*
 * ICommand that runs an async delegate. While a run is pending, CanExecute is false, so a second
 * Execute is ignored. CanExecuteChanged fires at the start and end of each run. Exceptions are
 * traced and raised through ExecutionFailed instead of escaping the async void method.
 */
using System.Diagnostics;
using System.Windows.Input;

namespace MeetingQuestionAssistant.App.ViewModels;

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _isExecuting;

    public event EventHandler? CanExecuteChanged;
    public event EventHandler<Exception>? ExecutionFailed;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter)
    {
        // With no predicate, the command is enabled whenever it is not running.
        return !_isExecuting && (_canExecute?.Invoke() ?? true);
    }

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
            return;

        _isExecuting = true;
        RaiseCanExecuteChanged();

        try
        {
            await _execute();
        }
        catch (Exception ex)
        {
            Trace.TraceError("Async command execution failed: {0}", ex);
            ExecutionFailed?.Invoke(this, ex);
        }
        finally
        {
            // Reset in finally, so a failed run still re-enables the command.
            _isExecuting = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
