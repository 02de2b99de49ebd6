/*
 * Extends WPF's ICommand with async execution, a RequiresElevation flag, a parameterless
 * CanExecute overload and a way to raise CanExecuteChanged. The generic form types the parameter,
 * and the in modifier makes it contravariant.
 */
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ELREVIA.Installer.WPF.Utils;

public interface IAsyncCommand : ICommand
{
    public bool RequiresElevation { get; }

    Task ExecuteAsync();

    bool CanExecute();

    void RaiseCanExecuteChanged();
}

public interface IAsyncCommand<in T> : ICommand
{
    public bool RequiresElevation { get; }

    Task ExecuteAsync(T parameter);

    bool CanExecute(T parameter);

    void RaiseCanExecuteChanged();
}
