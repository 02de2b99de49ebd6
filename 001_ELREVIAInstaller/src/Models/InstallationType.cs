namespace ELREVIA.Installer.Models
{
    /// <summary>
    /// The kind of installation to create.
    /// </summary>
    public enum InstallationType
    {
        Default,
        Sandbox
    }
}
