/*
 * Handles a custom-scheme link passed on the command line. The "handleUrl" command parses the
 * required --url value. For a package/install link, it looks up the add-on in the repository of
 * the channel set in the settings. If the add-on is found, the user confirms in a yes/no box, then
 * a select-installation dialog opens whose callbacks run the install plan and post-install
 * actions. If it is not found, an error box shows the id, the requested version and the channel.
 * Links with any other scheme, host or shape are ignored without feedback.
 */
using System.CommandLine;
using System.CommandLine.Invocation;

using System.Reactive.Linq;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using Deployment.Search.Package.SearchCriteria;
using System.Web;

using ELREVIA.Installer.Services;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.ViewModels;
using ELREVIA.Installer.WPF.Utils;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF.Commands;

internal class HandleUrlCommand : GUICommand
{
    private readonly IPackageRepositoryProvider _packageRepositoryProvider;
    private readonly ISettingsProvider _settingsProvider;
    private readonly INavigator _navigator;
    private readonly IInstallationTarget _installationTarget;
    private readonly IInstallerPlanRunner _installerPlanRunner;
    private readonly IPostInstallActionService _postInstallActionService;
    private readonly IShellService _shellService;
    private readonly IPackageManagerService _packageManagerService;
    private readonly ILogger<HandleUrlCommand> _logger;

    public HandleUrlCommand(
        INavigator navigator,
        IPackageRepositoryProvider packageRepositoryProvider,
        ISettingsProvider settingsProvider,
        IInstallationTarget installationTarget,
        IInstallerPlanRunner installerPlanRunner,
        IShellService shellService,
        IPostInstallActionService postInstallActionService,
        IPackageManagerService packageManagerService,
        ILogger<HandleUrlCommand> logger)
        : base("handleUrl", Resources.HandleUrlCommandDescription)
    {
        _navigator = navigator;
        _packageRepositoryProvider = packageRepositoryProvider;
        _settingsProvider = settingsProvider;
        _installationTarget = installationTarget;
        _installerPlanRunner = installerPlanRunner;
        _shellService = shellService;
        _postInstallActionService = postInstallActionService;
        _packageManagerService = packageManagerService;
        _logger = logger;

        // IsRequired makes System.CommandLine reject the command before the handler runs when
        // --url is absent.
        var urlOption = new Option<string>("--url", Resources.UrlOptionDescription)
        {
            IsRequired = true,
        };
        AddOption(urlOption);

        // CommandHandler.Create binds options to parameters by name, so the parameter of
        // HandleUrlAsync must stay named "url" to receive --url.
        Handler = CommandHandler.Create<string>(HandleUrlAsync);
    }

    private async Task HandleUrlAsync(string url)
    {
        // Surrounding whitespace is trimmed first; a relative or malformed string throws here, and
        // this method does not catch it.
        Uri uri = new Uri(url.Trim(), UriKind.Absolute);

        var segments = uri.Segments;

        // For a path such as "/package/install", Segments is "/", "package/", "install", so this
        // check guarantees indexes 1 and 2 exist; any further segments are ignored.
        if (uri.Scheme != "ap-installer" ||
            uri.Host != "vendor.example" ||
            segments.Length < 3 ||
            segments[0] != "/")
        {
            return;
        }

        // Segments keep their trailing slash, so "package/" becomes "package" before comparison.
        string section = segments[1].Trim('/');
        string path = segments[2].Trim('/');

        var queryParams = HttpUtility.ParseQueryString(uri.Query);

        if (section == "package" &&
            path == "install")
        {
            string? stId = queryParams["id"];

            if (string.IsNullOrEmpty(stId))
            {
                // invalid argument
                return;
            }

            // The version is optional; when it is missing or empty the search picks the highest
            // available version.
            string? stVersion = queryParams["version"];

            // The channel is set from the settings even when the search fails, so the error
            // message below can still name it.
            var addOn = await SearchPackageAsync(stId, stVersion, out string? channel);

            if (addOn is null)
            {
                var message = string.Format(Resources.HandleUrlConfirmationPackageWasNotFound, stId, stVersion ?? Resources.Newest, channel ?? Resources.None);
                await ShowMessageBox(Resources.Error, message, System.Windows.MessageBoxButton.OK);
            }
            else
            {
                var message = string.Format(Resources.HandleUrlConfirmationInstallPackage, addOn.Name, addOn.Package.Version);
                var result = await ShowMessageBox(Resources.HandleUrlConfirmationTitle, message);

                // The dialog result is a nullable bool: only an explicit yes continues, while no
                // or a dismissed dialog ends the command.
                if (result == true)
                {
                    var parameter = CreateParameter(addOn, channel);

                    await _navigator.ShowDialogAsync("select-installation", Resources.SelectInstallation, parameter);
                }
            }
        }
    }

    /// <summary>
    /// The method cannot be async because C# forbids out parameters there, so the search runs
    /// synchronously. It yields a null add-on when no channel is set, the channel has no
    /// repository, the search returns null or nothing matches.
    /// </summary>
    private Task<AddOn?> SearchPackageAsync(string stId, string? stVersion, out string? channel)
    {
        channel = _settingsProvider.GetSettings(null).AddOnChannel;

        if (string.IsNullOrEmpty(channel))
        {
            return Task.FromResult<AddOn?>(null);
        }

        var packageRepository = _packageRepositoryProvider[channel];

        if (packageRepository == null)
        {
            return Task.FromResult<AddOn?>(null);
        }

        PackageSearchCriteria criteria = new PackageSearchCriteria
        {
            Id = stId
        };

        bool fixedVersion = !string.IsNullOrEmpty(stVersion);

        if (fixedVersion)
        {
            // Lower and upper bounds are the same, so a version of 1.2.3 matches only 1.2.3.
            criteria.VersionRange = new VersionRange<SemanticVersion>(new SemanticVersion(stVersion!), new SemanticVersion(stVersion!), SemanticVersionComparer.Instance);
        }

        // ToEnumerable turns the observable results into a blocking sequence consumed on this
        // thread.
        var ids = _packageRepositoryProvider.Search(
            channel,
            criteria
        )?.ToEnumerable();

        if (ids is null)
        {
            return Task.FromResult<AddOn?>(null);
        }

        // For a pinned version the first hit is taken. Otherwise the highest version by the
        // repository's own comparer is taken, and an empty sequence gives null.
        var id = fixedVersion ?
            ids.FirstOrDefault() :
            ids.MaxBy(id => id.Version, packageRepository.ArtifactHandler.VersionComparer);

        if (id == null)
        {
            return Task.FromResult<AddOn?>(null);
        }

        return _packageRepositoryProvider.GetAddOn(
            packageRepository,
            id.Key,
            id.Version,
            null,
            CancellationToken.None
        );
    }

    private Task<bool?> ShowMessageBox(string title, string message, System.Windows.MessageBoxButton button = System.Windows.MessageBoxButton.YesNo)
    {
        var viewModel = new MessageBoxViewModel(title, message, button, System.Windows.MessageBoxImage.None);

        return _navigator.ShowDialogAsync("message-box", title, viewModel);
    }

    private SelectInstallationViewModelParameter CreateParameter(AddOn addOn, string? channel)
    {
        return new SelectInstallationViewModelParameter
        (
            async installation =>
            {
                PackageInfo[] packages = new[] { new PackageInfo(addOn) };
                // Builds a plan that installs this single add-on into the chosen installation,
                // passing along the channel it was found in.
                var plan = InstallerPlanFactory.InstallPackages(installation, packages, null, true, false, channel);
                // On failure the callback returns false right away, which skips temp cleanup and
                // post-install actions and leaves the dialog open.
                if (!await _installerPlanRunner.RunAsync(plan, CancellationToken.None))
                {
                    return false;
                }

                _shellService.CleanupTemp("InstallFromFileLocalStorage");
                await _postInstallActionService.HandlePostInstallOpenProjectAction(packages, installation);
                await _postInstallActionService.HandlePostInstallOpenHtmlAction(packages, installation);

                // The dialog is closed with a true result only after the install and both
                // post-install actions have finished.
                _navigator.CloseDialog("select-installation", true);

                return true;
            },
            () =>
            {
                var helper = new InstallPackageFileHelper(null, _installationTarget, _packageManagerService, _logger);
                return helper.GetViewValues(addOn);
            },
            CreateSuitableInstallation
        );

        // Creating a new installation is not offered from a link, so this callback always reports
        // false.
        Task<bool> CreateSuitableInstallation() => Task.FromResult<bool>(false);
    }
}
