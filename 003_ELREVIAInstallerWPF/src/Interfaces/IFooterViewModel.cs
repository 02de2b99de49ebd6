using System.Windows.Input;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;

namespace ELREVIA.Installer.WPF.Interfaces;

/// <summary>
/// Footer contract showing the current background task, its status and elevation state.
/// </summary>
public interface IFooterViewModel
{
	ICommand CancelTaskCommand { get; }
	string Copyright { get; }
	ObservableTask BackgroundTask { get; }
	string CurrentStatusOfBackgroundTask { get; }
	ICommand RestartCommand { get; }
	bool IsElevated { get; }
}
