/*
 * Holds the command-name strings; ViewInstallationCommand passes ViewInstallation ("view") to its
 * base constructor as the name typed on the command line.
 */
namespace ELREVIA.Installer.WPF;

/// <summary>String constants for command names.</summary>
internal static class CommandNames
{
	public const string InstallPackages = "installPackages";
	public const string ViewInstallation = "view";
	public const string InstallPackageFile = "installPackageFile";
	public const string OpenProject = "open";
	public const string Execute = "exe";
	public const string HandleUrl = "handleUrl";
}
