/*
 * Declares a view model contract that exposes the current task and its progress, and adds
 * activation and data-error validation.
 */
using System.ComponentModel;
using ELREVIA.Installer.WPF.Services;

namespace ELREVIA.Installer.WPF.Interfaces;

public interface INewInstallationViewModel : IActivatable, IDataErrorInfo
{
    ObservableTask? CurrentTask { get; }
    
    TaskProgress CurrentTaskProgress { get; }
}
