/*
 * Init-only flags for an add-on tree selection request; UnselectAll defaults to true, the others
 * to false.
 */
namespace ELREVIA.Installer.WPF.ViewModels.AddOnTree
{
    public class AddOnTreeSelectParameter
    {
        public bool UnselectAll { get; init; } = true;
        public bool SelectAll { get; init; }
        public bool SelectFromConfiguration { get; init; }
    }
}
