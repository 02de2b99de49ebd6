/*
 * Lists the processes handed in on activation. Terminate tries to end each process on the thread
 * pool and then closes the dialog with true; Cancel closes it with false. A failure for one
 * process is reported as a notification and does not stop the loop.
 */
using System.Windows.Input;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>
/// Lists the processes (name and id) that block a change and ends them on request.
/// </summary>
public sealed class TerminateProcessViewModel : ViewModelBase, IActivatable
{
    private const string DialogKey = "terminate-process";
    private readonly IShellService _shellService;
    private IReadOnlyList<Tuple<string, int>> _processes = [];

    public TerminateProcessViewModel(IShellService shellService, INavigator navigator, IMessenger messenger) : base(messenger)
    {
        _shellService = shellService;
        TerminateCommand = new AsyncCommand(async () =>
        {
            await Task.Run(TerminateAll);
            navigator.CloseDialog(DialogKey, true);
        });
        CancelCommand = new RelayCommand(() => navigator.CloseDialog(DialogKey, false));
    }

    public IReadOnlyList<Tuple<string, int>> Processes
    {
        get => _processes;
        private set => SetProperty(ref _processes, value);
    }

    public ICommand TerminateCommand { get; }

    public ICommand CancelCommand { get; }

    public Task ActivateAsync(object parameter)
    {
        // Anything other than an array of name and id pairs gives an empty list.
        Processes = parameter as Tuple<string, int>[] ?? [];
        return Task.CompletedTask;
    }

    public void Standby()
    {
    }

    /// <summary>
    /// Asks each process to close its main window and kills those that do not exit in time.
    /// </summary>
    private void TerminateAll()
    {
        foreach (var (name, id) in Processes)
        {
            try
            {
                var process = _shellService.GetProcessById(id);
                // A process that is already gone or has exited needs nothing.
                if (process == null || process.HasExited)
                {
                    continue;
                }

                // CloseMainWindow returns false when there is no main window to ask, and the
                // process is then killed at once. Otherwise it gets five seconds to exit before it
                // is killed.
                if (!process.CloseMainWindow() || !SpinWait.SpinUntil(() => process.HasExited, TimeSpan.FromSeconds(5)))
                {
                    process.Kill();
                }
            }
            catch (Exception e)
            {
                // The failure is reported with name and id, and the next process is tried; the
                // dialog still closes with true afterwards.
                Messenger.Send(new NotificationMessage($"{name} ({id}): {e.Message}"));
            }
        }
    }
}
