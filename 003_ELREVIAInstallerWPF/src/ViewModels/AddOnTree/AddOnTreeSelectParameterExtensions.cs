/*
 * Returns true when SelectAll or SelectFromConfiguration is set; UnselectAll is not checked, so it
 * does not change the result.
 */
namespace ELREVIA.Installer.WPF.ViewModels.AddOnTree
{
    public static class AddOnTreeSelectParameterExtensions
    {
        public static bool PermanentVisible(this AddOnTreeSelectParameter parameter)
        {
            if (parameter.SelectAll || parameter.SelectFromConfiguration)
            {
                return true;
            }
            return false;
        }
    }
}
