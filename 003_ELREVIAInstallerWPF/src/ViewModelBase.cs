/*
 * Common base for view models, adding an overridable no-op Cleanup to ObservableRecipient,
 * optionally passing a messenger to the base.
 */
using System.Data.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using ELREVIA.Installer.WPF.ViewModels.Interfaces;

namespace ELREVIA.Installer.WPF;
public abstract class ViewModelBase : ObservableRecipient, ICleanup
{
    public virtual void Cleanup()
    {
    }
    protected ViewModelBase()
    {
    }

    protected ViewModelBase(IMessenger messenger) : base(messenger)
    {
    }
}
