/*
 * Looks up customization values by section and name; GetValue may return null.
 */
namespace ELREVIA.Installer.Customization
{
    public interface ICustomizationProvider
    {
        bool HasValue(string section, string name);

        object? GetValue(string section, string name);
    }
}
