/*
 * Wraps async delegates as commands that refuse to run again while a run is in flight; the generic
 * variant also passes a typed parameter. Each Execute marks the command busy and raises
 * CanExecuteChanged so bound controls disable. It then awaits the delegate and clears the flag in
 * finally, even if the delegate throws.
 */
using System.Windows.Input;

namespace DouyinInteraction.Core.Presentation;

/// <summary>Async command primitive with single-flight enforcement.</summary>
public sealed class RelayCommand(Func<Task> execute, Func<bool>? canExecute = null) : ICommand
{
    private bool _running;

    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// A null predicate counts as allowed; only an explicit false blocks.
    /// </summary>
    public bool CanExecute(object? parameter) => !_running && canExecute?.Invoke() != false;
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        try
        {
            _running = true;
            RaiseCanExecuteChanged();
            // Resumes on the captured context, so the finally block raises CanExecuteChanged
            // there.
            await execute().ConfigureAwait(true);
        }
        finally
        {
            _running = false;
            RaiseCanExecuteChanged();
        }
    }
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class RelayCommand<T>(Func<T?, Task> execute, Func<T?, bool>? canExecute = null) : ICommand
{
    private bool _running;

    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) =>
        !_running && canExecute?.Invoke(parameter is T typed ? typed : default) != false;
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        // A parameter that is not a T, including null, is passed to the delegate as default.
        var value = parameter is T typed ? typed : default;
        try
        {
            _running = true;
            RaiseCanExecuteChanged();
            await execute(value).ConfigureAwait(true);
        }
        finally
        {
            _running = false;
            RaiseCanExecuteChanged();
        }
    }
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
