/*
 * Describes one installation card: async commands to start, change, open or install a setup
 * update, a nullable setup update and package update count, and filter text with its found-results
 * string.
 */
using Deployment.Repository;
using Deployment.Repository.Setup;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Utils;

namespace ELREVIA.Installer.WPF.Interfaces;

public interface IInstallationCardViewModel
{
	IAsyncCommand<Installation> StartCommand { get; }
	IAsyncCommand<Installation> ChangeCommand { get; }
	IAsyncCommand<ArtifactId<SetupKey, SetupVersion>> InstallUpdateCommand { get; }
	IAsyncCommand<OpenCommandParameter> OpenCommand { get; }
	Installation Installation { get; }
	string? FoundFilteredInstallations { get; set; }
	string? FilterText { get; set; }
	ArtifactId<SetupKey, SetupVersion>? SetupUpdate { get; }
	int? PackageUpdateCount { get; }
}
