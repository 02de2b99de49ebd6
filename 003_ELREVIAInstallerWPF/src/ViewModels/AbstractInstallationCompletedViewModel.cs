/*
 * Base for the wizard's completion page. Concrete pages supply the main wizard model,
 * ActivateAsync for the page's parameter, and Standby. Both constructors only reach ViewModelBase,
 * one of them passing a messenger.
 */
using System.Threading.Tasks;
using ELREVIA.Installer.WPF.Interfaces;
using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>
/// Completion page of the installation wizard.
/// </summary>
public abstract class AbstractInstallationCompletedViewModel : ViewModelBase, Services.IActivatable
{
    protected AbstractInstallationCompletedViewModel()
    {
    }

    protected AbstractInstallationCompletedViewModel(IMessenger messenger) : base(messenger)
    {
    }

    public abstract IInstallationWizardMainViewModel? MainModel { get; set; }

    public abstract Task ActivateAsync(object? parameter);

    public abstract void Standby();
}
