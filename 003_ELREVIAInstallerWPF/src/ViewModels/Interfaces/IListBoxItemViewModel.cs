/*
 * Declares one callback, LoadedInView, with no parameters and no result.
 */
namespace ELREVIA.Installer.WPF.ViewModels.Interfaces
{
    public interface IListBoxItemViewModel
    {
        public void LoadedInView();
    }
}
