namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// The customization values of all customization providers together.
    /// </summary>
    public interface ICustomization
    {
        bool HasValue(string section, string name);

        object? GetValue(string section, string name);
    }
}
