/*
 * Implements the "installPackages" command-line verb, which installs a list of packages into a
 * required location. When the process is not elevated, it copies network inputs to a temp folder,
 * saves the user environment variables to a temp file and reruns itself elevated with a rebuilt
 * argument line, returning the child's exit code. The elevated run reads packages from a file or a
 * JSON string, wraps them in one install action inside a plan and runs it. It then deletes the
 * variables file, clears the temp copies, and either starts the installation with the forwarded
 * start arguments or runs the post-install open-project and open-HTML actions. Both runs use the
 * temp folder name "InstallFromFileLocalStorage": the first copies files into it and the second
 * clears it.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Utils;
using ELREVIA.Installer.WPF.Properties;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using Deployment.Repository.Versioning;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;

namespace ELREVIA.Installer.WPF.Commands
{
    internal sealed class InstallPackagesCommand : GUICommand
    {
        private readonly IInstallationTarget _installationTarget;
        private readonly IInstallationImportExport _importExport;
        private readonly IShellService _shellService;
        private readonly IInstallerPlanRunner _installerPlanRunner;
        private readonly IPostInstallActionService _postInstallActionService;
        /// <summary>
        /// Taken from the host environment and forwarded as --contentRoot when the command restarts
        /// itself elevated.
        /// </summary>
        private readonly string _contentRoot;

        public InstallPackagesCommand(
            IInstallationTarget installationTarget,
            IInstallationImportExport importExport,
            IShellService shellService,
            IInstallerPlanRunner installerPlanRunner,
            IPostInstallActionService postInstallActionService,
            IHostEnvironment hostEnvironment)
            : base("installPackages", Resources.InstallPackagesCommandDescription)
        {
            _installationTarget = installationTarget;
            _importExport = importExport;
            _shellService = shellService;
            _installerPlanRunner = installerPlanRunner;
            _postInstallActionService = postInstallActionService;
            _contentRoot = hostEnvironment.ContentRootPath;
            // Options are bound by name to the properties of CommandLineArguments, so renaming an
            // option or its matching property breaks the binding for that value.
            AddOption(new Option<string>("--packages", Resources.PackagesOptionDescription));
            AddOption(new Option<FileInfo>("--packageFile", Resources.PackagesFileOptionDescription));

            var locationOption = new Option<DirectoryInfo>("--location", Resources.LocationOptionDescription);
            // Being required, a missing --location is rejected by the parser before the handler
            // runs, so Location is never null in the handler.
            locationOption.IsRequired = true;
            AddOption(locationOption);

            AddOption(new Option<FileInfo>("--packageFilePath", Resources.PackageFilePathOptionDescription));
            AddOption(new Option<string>("--channel", Resources.ChannelOptionDescription));
            AddOption(new Option<string>("--startArgs", Resources.StartArgsOptionDescription));
            // Holds the path of a temp file with serialized user environment variables, written by
            // ElevateShell before the restart and deleted after the plan runs.
            AddOption(new Option<string>("--userVariables", string.Empty));
            AddOption(new Option<string>("--contentRoot", (string)null));
            AddOption(new Option<bool>("--hideInUI", Resources.HideInUIOptionDescription));
            AddOption(new Option<bool>("--hideReferencesInUI", Resources.HideReferencesInUIOptionDescription));

            Handler = CommandHandler.Create<CommandLineArguments>(InstallPackagesAsync);
        }

        private async Task<int> InstallPackagesAsync(CommandLineArguments commandLineArguments)
        {
            // Rejects invalid combinations of the package source switches before any elevation, so
            // the error is reported by the unelevated process.
            if (!HandleErrors(commandLineArguments))
            {
                return -1;
            }

            // The unelevated process does not install anything itself; its exit code is the
            // elevated child's.
            if (!_shellService.IsElevated())
            {
                return ElevateShell(commandLineArguments);
            }

            // Select packages to install from arguments.
            IEnumerable<PackageInfo> parsedPackages = Array.Empty<PackageInfo>();
            // These settings are used only for the --packages JSON string, where versions go
            // through SemanticVersionConverter.
            var jsonSerializerSettings = new JsonSerializerSettings {Converters = new JsonConverter[] {new SemanticVersionConverter()}};
            // --packageFile is checked first, but HandleErrors has already rejected both being
            // set; with only --packageFilePath given, parsedPackages stays empty.
            if (commandLineArguments.PackageFile != null)
            {
                parsedPackages = _importExport.ImportAddOnConfiguration(commandLineArguments.PackageFile.FullName);
            }
            else if (commandLineArguments.Packages != null)
            {
                parsedPackages = JsonConvert.DeserializeObject<IEnumerable<PackageInfo>>(commandLineArguments.Packages, jsonSerializerSettings);
            }

            // Each parsed package is passed through PackageInfo.FromId, and dependencies are
            // included in the install.
            var action = new InstallPackagesAction(
                parsedPackages.Select(PackageInfo.FromId),
                commandLineArguments.PackageFilePath == null ? null : new[] {commandLineArguments.PackageFilePath.FullName},
                commandLineArguments.Channel, includeDependencies: true, silent: false)
            {
                InstallationPath = commandLineArguments.Location.FullName,
                UserEnvironmentVariableFile = commandLineArguments.UserVariables,
                HideInUI = commandLineArguments.HideInUi,
                HideReferencesInUI = commandLineArguments.HideReferencesInUI
            };

            // The plan holds this single action, so the result of RunAsync is the result of this
            // install.
            var plan = new InstallerPlan(new IInstallerAction[] {action}, Resources.InstallPackages);

            var result = await _installerPlanRunner.RunAsync(plan);
            if (!result)
            {
                // The variables file is deleted on failure as well, but the temp copies of network
                // files are cleaned only on success.
                await FileUtils.DeleteFiles(commandLineArguments.UserVariables);
                return 1;
            }

            await FileUtils.DeleteFiles(commandLineArguments.UserVariables);
            // Removes the local copies that ElevateShell made under the same folder name before
            // the restart.
            _shellService.CleanupTemp("InstallFromFileLocalStorage");

            if (commandLineArguments.StartArgs != null)
            {
                // start the IDE after installation to perform an installation by using a project co-file.
                try
                {
                    // Any exception from looking up or starting the installation is swallowed, so
                    // the command still returns 0 after a successful install.
                    var installation = _installationTarget.GetInstallationFromPath(commandLineArguments.Location.FullName);
                    await _installationTarget.Start(installation, startArgs: commandLineArguments.StartArgs);
                }
                catch
                {
                }
            }
            else
            {
                // Without start arguments, the parsed packages are passed to the post-install
                // service to open a project and then an HTML page.
                var installation = _installationTarget.GetInstallationFromPath(commandLineArguments.Location.FullName);
                await _postInstallActionService.HandlePostInstallOpenProjectAction(parsedPackages, installation);
                await _postInstallActionService.HandlePostInstallOpenHtmlAction(parsedPackages, installation);
            }

            return 0;
        }

        private bool HandleErrors(CommandLineArguments commandLineArguments)
        {
            // Example cases: --packages with --packageFile fails; none of --packages,
            // --packageFile and --packageFilePath fails; --packageFilePath alone passes.
            if (commandLineArguments.Packages != null && commandLineArguments.PackageFile != null ||
                commandLineArguments.Packages == null && commandLineArguments.PackageFile == null && commandLineArguments.PackageFilePath == null)
            {
                commandLineArguments.Console.Error.Write(string.Format(Resources.SwitchesMutuallyExclusive, "--packages", "--packageFile"));
                return false;
            }

            return true;
        }

        private int ElevateShell(CommandLineArguments commandLineArguments)
        {
            // copy network files to temp for restarted process since they might not be accessible with elevation if internet explorer security is enabled
            if (commandLineArguments.PackageFilePath != null)
            {
                // The argument is replaced with the temp copy so that RestartWithAdminRights
                // forwards the local path rather than the network path.
                commandLineArguments.PackageFilePath = _shellService.CopyNetworkFileToTemp(commandLineArguments.PackageFilePath, "InstallFromFileLocalStorage");
            }

            // copy network files to temp for restarted process since they might not be accessible with elevation if internet explorer security is enabled
            if (commandLineArguments.PackageFile != null)
            {
                commandLineArguments.PackageFile = _shellService.CopyNetworkFileToTemp(commandLineArguments.PackageFile, "InstallFromFileLocalStorage");
            }

            // File.Exists returns false for a null path, so an unset --userVariables leads to a
            // new random file under the temp directory holding the current user's variables.
            if (!File.Exists(commandLineArguments.UserVariables) && !_shellService.IsElevated())
            {
                commandLineArguments.UserVariables = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                UserEnvironmentVariables.SerializeUserEnvironmentVariables(commandLineArguments.UserVariables);
            }

            return RestartWithAdminRights(commandLineArguments, _contentRoot);
        }

        [ExcludeFromCodeCoverage]
        private int RestartWithAdminRights(CommandLineArguments commandLineArguments, string contentRoot)
        {
            var stringBuilder = new StringBuilder();

            // The verb name comes first so the restarted process dispatches back to this command.
            stringBuilder.Append("installPackages");
            // At most one of --packages and --packageFile is forwarded, --packages first.
            // --packageFilePath is forwarded whenever it is set.
            if (commandLineArguments.Packages != null)
            {
                stringBuilder.Append(" --packages=\"" + EscapeArgument(commandLineArguments.Packages) + "\"");
            }
            else if (commandLineArguments.PackageFile != null)
            {
                stringBuilder.Append(" --packageFile=\"" + EscapeArgument(commandLineArguments.PackageFile.FullName) + "\"");
            }

            if (commandLineArguments.PackageFilePath != null)
            {
                stringBuilder.Append(" --packageFilePath=\"" + EscapeArgument(commandLineArguments.PackageFilePath.FullName) + "\"");
            }

            // Always forwarded, since --location is required.
            stringBuilder.Append(" --location=\"" + EscapeArgument(commandLineArguments.Location.FullName) + "\"");

            if (commandLineArguments.Channel != null)
            {
                stringBuilder.Append(" --channel=\"" + EscapeArgument(commandLineArguments.Channel) + "\"");
            }

            if (commandLineArguments.StartArgs != null)
            {
                stringBuilder.Append(" --startArgs=\"" + EscapeArgument(commandLineArguments.StartArgs) + "\"");
            }

            if (commandLineArguments.UserVariables != null)
            {
                stringBuilder.Append(" --userVariables=\"" + EscapeArgument(commandLineArguments.UserVariables) + "\"");
            }

            // Forwards the content root of the current host, not the parsed --contentRoot value.
            if (contentRoot != null)
            {
                stringBuilder.Append(" --contentRoot=\"" + EscapeArgument(contentRoot) + "\"");
            }

            // Boolean options are forwarded as bare switches and only when true.
            if (commandLineArguments.HideInUi)
            {
                stringBuilder.Append(" --hideInUI");
            }

            if (commandLineArguments.HideReferencesInUI)
            {
                stringBuilder.Append(" --hideReferencesInUI");
            }

            var restartArguments = stringBuilder.ToString();

            // Restart self with admin rights
            _shellService.RunSelfElevated(restartArguments, true, out int returnCode);

            // The exit code comes from the out parameter of RunSelfElevated and becomes this
            // process's result.
            return returnCode;
        }

        /// <summary>
        /// Escapes a value for placement between double quotes: a run of backslashes before a quote
        /// is doubled plus one, so the quote stays literal; a run before any other character is
        /// kept as is. Example: a\"b becomes a\\\"b, and C:\x stays C:\x.
        /// </summary>
        private static string EscapeArgument(string value)
        {
            var builder = new StringBuilder();
            var backslashes = 0;
            foreach (var character in value)
            {
                if (character == '\\')
                {
                    backslashes++;
                    continue;
                }

                builder.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
                builder.Append(character);
                backslashes = 0;
            }

            // Trailing backslashes are doubled because the caller appends a closing quote; C:\dir\
            // becomes C:\dir\\ so that quote still ends the argument.
            builder.Append('\\', backslashes * 2);
            return builder.ToString();
        }

        /// <summary>
        /// Filled by option binding, with Console supplied by the library; ElevateShell changes
        /// PackageFilePath, PackageFile and UserVariables before they are forwarded.
        /// </summary>
        private class CommandLineArguments
        {
            public string Packages { get; set; }
            public FileInfo PackageFile { get; set; }
            public DirectoryInfo Location { get; set; }
            public FileInfo PackageFilePath { get; set; }
            public string Channel { get; set; }
            public string StartArgs { get; set; }
            public string UserVariables { get; set; }
            public string ContentRoot { get; set; }
            public bool HideInUi { get; set; }
            public bool HideReferencesInUI { get; set; }
            public IConsole Console { get; set; }
        }
    }
}
