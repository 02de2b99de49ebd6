namespace ELREVIA.Installer
{
    /// <summary>
    /// Marks the installation info of a sandbox.
    /// </summary>
    public interface ISandboxInstallationInfo : IInstallationInfo2
    {
    }
}
