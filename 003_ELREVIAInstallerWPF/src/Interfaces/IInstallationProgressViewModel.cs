/*
 * Progress page contract that can be given the wizard's main view model.
 */
using ELREVIA.Installer.WPF.Services;

namespace ELREVIA.Installer.WPF.Interfaces;

public interface IInstallationProgressViewModel : IActivatable
{
    IInstallationWizardMainViewModel? MainModel { get; set; }
}
