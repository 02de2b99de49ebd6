/*
 * Wizard host contract: switches its Content view model by page key and optional parameter.
 */
using ELREVIA.Installer.WPF.Services;

namespace ELREVIA.Installer.WPF.Interfaces;

public interface IInstallationWizardMainViewModel : IActivatable
{
    void SwitchContent(string pageKey, object? parameter);
    ViewModelBase? Content { get; }
}
