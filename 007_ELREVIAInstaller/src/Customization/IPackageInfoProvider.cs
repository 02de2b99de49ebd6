/*
 * Resolves an optional notes URL for a package, given proposal, teaser flag and language.
 */
namespace ELREVIA.Installer.Customization
{
    public interface IPackageInfoProvider
    {
        string? GetNotesUrl(IPackageId package, string? proposal, bool teaser, string? language);
    }
}
