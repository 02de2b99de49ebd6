/*
 * Command classes that wrap an asynchronous delegate for WPF binding, in a plain and a
 * parameterised form. ExecuteAsync checks CanExecute, sets a busy flag that blocks re-entry,
 * awaits the delegate and clears the flag in finally. Both flag changes raise CanExecuteChanged
 * through CommandEvents, which delivers it on the UI thread. The ICommand members forward to the
 * typed ones. Because ICommand.Execute is async void, an exception without an error handler is
 * raised on the synchronization context instead of returning to the caller.
 */
using System.Windows;
using System.Windows.Input;

namespace ELREVIA.Installer.WPF.Utils;

/// <summary>
/// Runs an asynchronous action as a command. While it runs the command cannot execute again;
/// exceptions go to the error handler, or are rethrown when there is none.
/// </summary>
public class AsyncCommand : IAsyncCommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool> _canExecute;
    private readonly Action<Exception> _onError;
    /// <summary>
    /// Set for the length of one run; CanExecute returns false while it is set.
    /// </summary>
    private bool _isExecuting;

    public AsyncCommand(Func<Task> execute, Func<bool> canExecute = null, Action<Exception> onError = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
        _onError = onError;
    }

    public event EventHandler CanExecuteChanged;

    public bool RequiresElevation { get; init; }

    /// <summary>
    /// A null predicate means the command is enabled whenever it is not running.
    /// </summary>
    public bool CanExecute() => !_isExecuting && (_canExecute?.Invoke() ?? true);

    public async Task ExecuteAsync()
    {
        if (!CanExecute())
        {
            // A disabled command returns quietly; no exception and no event.
            return;
        }

        _isExecuting = true;
        RaiseCanExecuteChanged();
        try
        {
            // The catch filter handles exceptions only when an error handler exists. Otherwise the
            // exception propagates after finally has reset the flag and raised the event.
            await _execute();
        }
        catch (Exception e) when (_onError != null)
        {
            _onError(e);
        }
        finally
        {
            _isExecuting = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CommandEvents.Raise(this, CanExecuteChanged);

    bool ICommand.CanExecute(object parameter) => CanExecute();

    async void ICommand.Execute(object parameter) => await ExecuteAsync();
}

/// <summary>
/// Parameterised variant of <see cref="AsyncCommand"/>.
/// </summary>
public class AsyncCommand<T> : IAsyncCommand<T>
{
    private readonly Func<T, Task> _execute;
    private readonly Func<T, bool> _canExecute;
    private readonly Action<Exception> _onError;
    private bool _isExecuting;

    public AsyncCommand(Func<T, Task> execute, Func<T, bool> canExecute = null, Action<Exception> onError = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
        _onError = onError;
    }

    public event EventHandler CanExecuteChanged;

    public bool RequiresElevation { get; init; }

    /// <summary>
    /// Same rule as the plain command, with the parameter passed to the predicate.
    /// </summary>
    public bool CanExecute(T parameter) => !_isExecuting && (_canExecute?.Invoke(parameter) ?? true);

    public async Task ExecuteAsync(T parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        _isExecuting = true;
        RaiseCanExecuteChanged();
        try
        {
            await _execute(parameter);
        }
        catch (Exception e) when (_onError != null)
        {
            _onError(e);
        }
        finally
        {
            _isExecuting = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CommandEvents.Raise(this, CanExecuteChanged);

    /// <summary>
    /// The object parameter is converted first. For example, CommandParameter "Install" with an
    /// enum T parses to that member, an unknown name makes Enum.Parse throw, and any other type
    /// reaches the predicate as default(T).
    /// </summary>
    bool ICommand.CanExecute(object parameter) => CanExecute(Argument(parameter));

    async void ICommand.Execute(object parameter) => await ExecuteAsync(Argument(parameter));

    /// <summary>
    /// XAML passes enum parameters as their names.
    /// </summary>
    private static T Argument(object parameter) => parameter switch
    {
        T value => value,
        string name when typeof(T).IsEnum => (T)Enum.Parse(typeof(T), name),
        _ => default
    };
}

/// <summary>
/// Shared by both command classes to raise CanExecuteChanged.
/// </summary>
internal static class CommandEvents
{
    /// <summary>
    /// Command sources listen on the UI thread, so the event is raised there.
    /// </summary>
    public static void Raise(object sender, EventHandler handler)
    {
        if (handler == null)
        {
            return;
        }

        var dispatcher = Application.Current?.Dispatcher;
        // With no application, or when already on the UI thread, handlers run at once; otherwise
        // they are queued without waiting.
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            handler(sender, EventArgs.Empty);
        }
        else
        {
            dispatcher.BeginInvoke(handler, sender, EventArgs.Empty);
        }
    }
}
