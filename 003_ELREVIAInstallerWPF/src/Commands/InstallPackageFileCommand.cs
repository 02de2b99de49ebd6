/*
 * Handles a command-line verb that installs one package file through a GUI dialog. The handler
 * copies the package to a local temp area and, if needed, saves the user's environment variables
 * to a temp file. It then tries to relaunch itself elevated with the same options; if that call
 * reports true, its result becomes the exit code. Otherwise it shows a selection dialog, and the
 * dialog's callbacks run the install plan, the post-install actions and the lookup of view values.
 * The variables file is deleted on every return path of the handler and of the install callback.
 */
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Utils;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF.Commands
{
    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    internal sealed class InstallPackageFileCommand : GUICommand
    {
        /// <summary>
        /// These names are reused to build the relaunch argument string, so they must stay the same
        /// as the options registered in the constructor.
        /// </summary>
        private const string VERB = "installPackageFile";
        private const string NAME_PACKAGEFILEPATH = "--packageFilePath";
        private const string NAME_USER_ENVIRONMENT_VARIABLES = "--userVariables";
        private const string NAME_CONTENT_ROOT = "--contentRoot";
        /// <summary>
        /// The same storage name is passed to the network copy and to the cleanup after a
        /// successful install.
        /// </summary>
        private const string TEMP_STORAGE_NAME = "InstallFromFileLocalStorage";

        private readonly INavigator _navigationService;
        private readonly IShellService _shellService;
        private readonly IInstallerPlanRunner _installerPlanRunner;
        private readonly ILocalPackageHandler _localPackageHandler;
        private readonly IInstallationTarget _installationTarget;
        private readonly IPostInstallActionService _postInstallActionService;
        private readonly IPackageManagerService _packageManagerService;
        private readonly ILogger<InstallPackageFileCommand> _logger;

        /// <summary>
        /// The relaunch arguments carry this host content root, not the parsed contentRoot option.
        /// </summary>
        private readonly string _contentRoot;

        public InstallPackageFileCommand(INavigator navigationService,
            IShellService shellService,
            IInstallerPlanRunner planRunner,
            ILocalPackageHandler localPackageHandler,
            IInstallationTarget installationTarget,
            IPostInstallActionService postInstallActionService,
            IHostEnvironment hostEnvironment,
            IPackageManagerService packageManagerService,
            ILogger<InstallPackageFileCommand> logger) : base(VERB, Resources.InstallPackageFileCommandDescription)
        {
            _installationTarget = installationTarget;
            _localPackageHandler = localPackageHandler;
            _installerPlanRunner = planRunner;
            _navigationService = navigationService;
            _shellService = shellService;
            _postInstallActionService = postInstallActionService;
            _contentRoot = hostEnvironment.ContentRootPath;

            _packageManagerService = packageManagerService;
            _logger = logger;

            // Only the package path is required; the user-variables option gets an empty
            // description.
            AddOption(new Option<FileInfo>(NAME_PACKAGEFILEPATH, Resources.PackageFilePathOptionDescription) { IsRequired = true });
            AddOption(new Option<string>(NAME_USER_ENVIRONMENT_VARIABLES, string.Empty));
            AddOption(new Option<string>(NAME_CONTENT_ROOT));

            // The handler's parameters are filled from the options with the same names, with the
            // leading dashes dropped, and the console is injected.
            Handler = CommandHandler.Create<FileInfo, string, string, IConsole>(InstallPackageAsync);
        }

        [ExcludeFromCodeCoverage]
        private async Task<int> InstallPackageAsync(FileInfo packageFilePath, string userVariables, string contentRoot, IConsole console)
        {
            // The local copy replaces the argument, so everything below, including the relaunch,
            // uses the copied path.
            packageFilePath = _shellService.CopyNetworkFileToTemp(packageFilePath, TEMP_STORAGE_NAME);

            // A variables file is created only when the given path does not exist and the process
            // is not elevated. An elevated relaunch receives the file path through its arguments
            // and reuses it.
            if (!File.Exists(userVariables) && !_shellService.IsElevated())
            {
                userVariables = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                UserEnvironmentVariables.SerializeUserEnvironmentVariables(userVariables);
            }

            // For example: installPackageFile --packageFilePath="C:\a.pkg"
            // --userVariables="C:\Temp\x.tmp" --contentRoot="C:\App". Values are wrapped in quotes
            // so paths with spaces stay in one token.
            var arguments = $"{VERB} {NAME_PACKAGEFILEPATH}=\"{packageFilePath.FullName}\" {NAME_USER_ENVIRONMENT_VARIABLES}=\"{userVariables}\" {NAME_CONTENT_ROOT}=\"{_contentRoot}\"";
            if (_shellService.RunSelfElevated(arguments, false, out var result))
            {
                return result;
            }

            var parameter = CreateDialogFunctions(packageFilePath.FullName, userVariables);
            var choice = await _navigationService.ShowDialogAsync("select-installation", Resources.SelectInstallation, parameter);

            // The dialog result can be false or null as well as true; any value other than true
            // gives exit code 1.
            if (choice != true)
            {
                await FileUtils.DeleteFiles(userVariables);
                return 1;
            }

            await FileUtils.DeleteFiles(userVariables);

            return 0;
        }

        /// <summary>
        /// Builds three callbacks for the dialog: one runs the install for the chosen installation,
        /// one loads the values the view shows, and one always returns false.
        /// </summary>
        public SelectInstallationViewModelParameter CreateDialogFunctions(string packageFilePath, string userEnvironmentVariablesFile)
        {
            return new SelectInstallationViewModelParameter(
                async (installation) =>
                {
                    // The plan has one action, which installs just this file on the channel set in
                    // the installation's settings.
                    List<InstallPackagesAction> actions =
                    [
                        new InstallPackagesAction(null, [packageFilePath], installation.Settings.AddOnChannel, true, false)
                        {
                            // The install goes to the installation's additional root directory,
                            // and Requires64Bit is set only when the product's bitness is 64.
                            InstallationPath = installation.Info.AdditionalRootDirectory,
                            Requires64Bit = installation.Info.ProductId.Bit == 64,
                            UserEnvironmentVariableFile = userEnvironmentVariablesFile
                        }
                    ];

                    var result = await _installerPlanRunner.RunAsync(new InstallerPlan(actions, null));
                    if (result)
                    {
                        // On success the variables file is deleted before the post-install steps
                        // run. The result of the open-project step closes the dialog and is also
                        // returned.
                        await FileUtils.DeleteFiles(userEnvironmentVariablesFile);
                        var activatedProject = await _postInstallActionService.HandlePostInstallOpenProjectAction(packageFilePath, installation);
                        await _postInstallActionService.HandlePostInstallOpenHtmlAction(packageFilePath);
                        _shellService.CleanupTemp(TEMP_STORAGE_NAME);
                        _navigationService.CloseDialog("select-installation", activatedProject);
                        return activatedProject;
                    }

                    // On failure only the variables file is removed; the temp package storage is
                    // left in place and false is returned.
                    await FileUtils.DeleteFiles(userEnvironmentVariablesFile);
                    return false;
                },
                async () =>
                {
                    // A missing file gives an error value instead of an exception. A null path
                    // gets the generic error text, and an existing path gets the file-not-found
                    // message.
                    if (File.Exists(packageFilePath))
                    {
                        var helper = new InstallPackageFileHelper(_localPackageHandler, _installationTarget, _packageManagerService, _logger);
                        return await helper.GetViewValues(packageFilePath);
                    }

                    string errorMessage;
                    if (packageFilePath != null)
                    {
                        errorMessage = string.Format(Resources.FileDoesNotExist0, packageFilePath);
                    }
                    else
                    {
                        errorMessage = Resources.SignInfo_UnknownError;
                    }
                    // An empty list together with the message lets the dialog show the error in
                    // place of any installations.
                    return new SelectInstallationViewValues([], null, errorMessage, false, null);
                },
                () => Task.FromResult(false));
        }
    }
}
