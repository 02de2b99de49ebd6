namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Installation caches per additional root folder and add-on.
    /// </summary>
    public interface IPackageDependencyCache
    {
    }
}
