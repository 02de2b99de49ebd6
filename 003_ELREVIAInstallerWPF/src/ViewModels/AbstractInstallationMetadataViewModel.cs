/*
 * Base for the wizard's package overview page. Subclasses supply the main wizard model,
 * ActivateAsync for the page's parameter, and Standby. Both constructors just reach ViewModelBase,
 * one of them with a messenger.
 */
using System.Threading.Tasks;
using ELREVIA.Installer.WPF.Interfaces;
using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>
/// Package overview page of the installation wizard.
/// </summary>
public abstract class AbstractInstallationMetadataViewModel : ViewModelBase, Services.IActivatable
{
    protected AbstractInstallationMetadataViewModel()
    {
    }

    protected AbstractInstallationMetadataViewModel(IMessenger messenger) : base(messenger)
    {
    }

    public abstract IInstallationWizardMainViewModel? MainModel { get; set; }

    public abstract Task ActivateAsync(object? parameter);

    public abstract void Standby();
}
