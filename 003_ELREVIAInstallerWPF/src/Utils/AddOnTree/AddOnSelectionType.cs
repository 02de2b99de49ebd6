/*
 * Four selection modes with no explicit values, so SelectAll is the default value 0.
 */
namespace ELREVIA.Installer.WPF.Utils.AddOnTree;
public enum AddOnSelectionType
{
    SelectAll,
    SelectFromConfig,
    SelectNone,
    SelectAllNewest
}
