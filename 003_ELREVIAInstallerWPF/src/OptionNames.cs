/*
 * Names of command-line options, each with a leading double dash, passed as the alias when an
 * Option is built, as ViewInstallationCommand does with Location and Perspective.
 */
namespace ELREVIA.Installer.WPF;

/// <summary>String constants for option names.</summary>
internal static class OptionNames
{
	public const string Location = "--location";
	public const string Packages = "--packages";
	public const string PackagesFile = "--packageFile";
	public const string PackageFilePath = "--packageFilePath";
	public const string Channel = "--channel";
	public const string StartArgs = "--startArgs";
	public const string Perspective = "--perspective";
	public const string Project = "--project";
	public const string Profile = "--profile";
	public const string PidFile = "--pidFile";
	public const string Url = "--url";
	public const string UserEnvironmentVariablesFile = "--userVariables";
	public const string ContentRoot = "--contentRoot";
	public const string HideInUI = "--hideInUI";
	public const string HideReferencesInUI = "--hideReferencesInUI";
	/// <summary>
	/// The last three are internal rather than public, and their casing differs: "--noupdate" is
	/// all lowercase while "--rerunAs" is camel case.
	/// </summary>
	internal const string NoUpdate = "--noupdate";
	internal const string ReRunAs = "--rerunAs";
	internal const string Culture = "--culture";
}
