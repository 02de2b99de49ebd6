/*
 * Opens a project either by starting it in a chosen local installation or by having a command-line
 * tool create a suitable installation. OpenProjectAsync checks the pid file and the extension. A
 * workspace file is expanded into its project list, and the program relaunches itself with
 * "--open" for one project. Any other project opens the "select-installation" dialog with the
 * three callbacks from CreateDialogActions. ActivateCommand fills the dialog through
 * GetViewValues, which runs the project inspector and stores the missing plug-ins, the missing
 * packages and the found flag in fields. CreateSuitableInstallationCommand and SetupArguments read
 * those fields later, so GetViewValues must run before them.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils.ProjectInspector;
using ELREVIA.Installer.WPF.ViewModels;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ELREVIA.Installer.WPF.Commands
{
    internal class OpenProjectCommand : GUICommand
    {
        private readonly INavigator _navigationService;
        private readonly IInstallationTarget _installationTarget;
        private readonly IInstallerService _installerService;
        private readonly IDialogService _dialogService;
        private readonly IShellService _shellService;
        private readonly ICustomization _customization;
        private readonly IInstallationImportExport _importExport;
        /// <summary>
        /// Only GetViewValues sets this: false when the fallback chain finds no matching
        /// installation, true when inspection throws something other than an IOException. The
        /// create button is shown only while it is false.
        /// </summary>
        private bool _foundInstallation;
        /// <summary>
        /// GetViewValues fills this and _missingPackages from the inspector. SetupArguments sends
        /// the plug-ins when there are any, otherwise the packages.
        /// </summary>
        private List<GuidAndVersion> _missingPlugInGuidAndVersions;
        private List<Deployment.Repository.ArtifactId<Deployment.Repository.Package.PackageKey, Version>> _missingPackages;
        private readonly string _cliFile;
        /// <summary>
        /// OpenProjectAsync sets this and the two fields below it, and CreateDialogActions may
        /// override them. The dialog callbacks read them when they are invoked.
        /// </summary>
        private string _projectLocation;
        private string _startArgs = null;
        private string _pidFile = null;
        /// <summary>
        /// Directory projects are recognised by these extensions. The leading dot is included and
        /// the match in IsFbsDirectory is case-sensitive.
        /// </summary>
        private readonly List<string> _knownFbsExtensions = new() { ".devicesws", ".projectsws" };

        /// <summary>
        /// The command-line program that creates a suitable installation ships next to this program.
        /// </summary>
        private const string CliFileName = "ELREVIA.ValreFen.CLI.exe";

        public OpenProjectCommand(INavigator navigationService, IInstallationTarget installationTarget, IInstallerService installerService,
            IDialogService dialogService, IShellService shellService, ICustomization customization, IInstallationImportExport importExport)
            : base(CommandNames.OpenProject, Resources.OpenProjectCommandDescription)
        {
            _navigationService = navigationService;
            _installationTarget = installationTarget;
            _installerService = installerService;
            _dialogService = dialogService;
            _shellService = shellService;
            _customization = customization;
            _importExport = importExport;
            // The tool is resolved against the application directory, not the working directory.
            // GetCreateNewButtonProperties shows the create button only when this file exists.
            _cliFile = Path.Combine(AppContext.BaseDirectory, CliFileName);
            // A workspace relaunches the program with "--open".
            AddAlias("--" + CommandNames.OpenProject);
            // Because the project option is required, System.CommandLine rejects an invocation
            // without it before the handler runs.
            AddOption(new Option<FileInfo>(OptionNames.Project, Resources.ProjectOptionDescription) { IsRequired = true });
            AddOption(new Option<string>(OptionNames.StartArgs, Resources.StartArgsOptionDescription));
            AddOption(new Option<string>(OptionNames.PidFile, Resources.PidFileOptionDescription));
            // CommandHandler.Create binds the parsed options to OpenProjectAsync's parameters by
            // matching names, so the parameter names and option names must stay aligned.
            Handler = System.CommandLine.Invocation.CommandHandler.Create<FileInfo, string, string, IConsole>(OpenProjectAsync);
        }

        public async Task<int> OpenProjectAsync(FileInfo project, string startArgs, string pidFile, IConsole console)
        {
            // An existing pid file aborts with -1 before any field is stored. This exit code
            // differs from the 1 used for the other failures.
            if (!string.IsNullOrWhiteSpace(pidFile))
            {
                pidFile = Path.GetFullPath(pidFile);
                if (File.Exists(pidFile))
                {
                    var message = string.Format(Resources.FileAlreadyExist, pidFile);
                    _dialogService.ShowMessage(message, Resources.Error, false, false, MessageBoxImage.None);
                    return -1;
                }
            }

            string extension;
            _projectLocation = project.FullName;
            _startArgs = startArgs;
            _pidFile = pidFile;

            try
            {
                // Trailing separators are trimmed so that a directory such as "C:\p\x.projectsws\"
                // still yields ".projectsws". A path without an extension gives "", and slicing
                // with [1..] then throws; the catch turns that into a message and exit code 1.
                var projectPath = _projectLocation.TrimEnd(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                extension = Path.GetExtension(projectPath);
                extension = extension[1..];
            }
            catch
            {
                var message = string.Format(Resources.CanNotDetermineProjectFormat_0, _projectLocation) + Environment.NewLine + Resources.VerfiyValidPath;
                _dialogService.ShowMessage(message, Resources.Error, false, false, MessageBoxImage.Error);
                return 1;
            }

            // The comparison ignores case. A workspace is handled without the selection dialog,
            // and its true or false result maps to exit code 0 or 1.
            if (extension.Equals("fbsws", StringComparison.InvariantCultureIgnoreCase))
            {
                return await HandleFbsWorkspace(_projectLocation) ? 0 : 1;
            }
            var parameter = CreateDialogActions();
            // The dialog result is a nullable bool, so a cancel or a null counts as failure.
            // ContinueCommand or CreateSuitableInstallationCommand close it with true on success.
            if (await _navigationService.ShowDialogAsync("select-installation", Resources.SelectInstallation, parameter) != true)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Used in wpf OpenFile only to set additional parameters before call
        /// </summary>
        public SelectInstallationViewModelParameter CreateDialogActions(string projectFile = null, string startArgs = null, string pidFile = null)
        {
            // A null or empty argument keeps the current field value, so calling this with no
            // arguments reuses what OpenProjectAsync stored.
            if (!string.IsNullOrEmpty(projectFile))
            {
                _projectLocation = projectFile;
            }
            if (!string.IsNullOrEmpty(startArgs))
            {
                _startArgs = startArgs;
            }
            if (!string.IsNullOrEmpty(pidFile))
            {
                _pidFile = pidFile;
            }

            // The callbacks capture this instance, not the values, so later changes to the fields
            // are seen when the dialog invokes them.
            return new SelectInstallationViewModelParameter(
                    ContinueCommand,
                    ActivateCommand,
                    CreateSuitableInstallationCommand);
        }

        private Task<SelectInstallationViewValues> ActivateCommand()
        {
            SelectInstallationViewValues viewValues;

            // A project is either an existing file or an existing directory with a known workspace
            // extension. Anything else gives the dialog an empty list and an info message.
            if (File.Exists(_projectLocation) || IsFbsDirectory())
            {
                viewValues = GetViewValues(_projectLocation);
            }
            else
            {
                string message = string.Format(Resources.ProjectDoesNotExist_0, _projectLocation);
                viewValues = new SelectInstallationViewValues(Enumerable.Empty<Installation>(), null, message);
            }
            // The values are computed synchronously above; StartNew only wraps the finished result
            // in a Task.
            return Task.Factory.StartNew(() => viewValues);
        }

        private bool IsFbsDirectory()
        {
            // For example, "x.ProjectSWS" does not match because the comparison is case-sensitive.
            return Directory.Exists(_projectLocation) && _knownFbsExtensions.Any(x => x == Path.GetExtension(_projectLocation.TrimEnd(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)));
        }

        private Task<bool> CreateSuitableInstallationCommand()
        {
            var projectInspectorFactory = new ProjectInspectorFactory(_installerService, _customization);
            var inspector = projectInspectorFactory.Create(_projectLocation);
            // The tooltip and warning flag are not needed here. The profile is an empty string
            // when the inspector reports none.
            var profile = GetProfile(inspector, out var _, out var _);

            if (_customization.HasValue("App", "ProfileConverter"))
            {
                // The converter is applied only when the customization value really is a
                // Func<string,string>; a value of any other type is ignored.
                if (_customization.GetValue("App", "ProfileConverter") is Func<string, string> profileConverter)
                {
                    profile = profileConverter.Invoke(profile!);
                }
            }

            if (_startArgs == null)
            {
                // With no start arguments, for example, this yields --project="C:\a\b.proj".
                // Existing arguments that already contain "--project" anywhere are left unchanged;
                // otherwise the project is appended.
                _startArgs = "--project=\"" + _projectLocation + "\"";
            }
            else
            {
                var projectArgIndex = _startArgs.IndexOf("--project");
                if (projectArgIndex == -1)
                {
                    _startArgs += " --project=\"" + _projectLocation + "\"";
                }
            }

            var verb = string.Empty;
            // Elevation is requested through the "runas" verb only when the process is not already
            // elevated. The verb takes effect only because UseShellExecute is true.
            if (!_shellService.IsElevated())
            {
                verb = "runas";
            }

            ProcessStartInfo info = new(_cliFile)
            {
                Arguments = SetupArguments(profile),
                UseShellExecute = true,
                Verb = verb
            };

            Process process = new()
            {
                StartInfo = info
            };

            // Success is an exit code of 0 as reported by RunProcess. The main window is
            // reactivated whatever the outcome.
            var success = _shellService.RunProcess(process) == 0;
            Application.Current.MainWindow?.Activate();
            if (success)
            {
                _navigationService.CloseDialog("select-installation", true);
            }
            // This always returns false; on success the dialog is closed through the navigator
            // instead.
            return Task.FromResult(false);
        }

        private string SetupArguments(string inspectionProfile)
        {
            var args = "--createFixedInstallation";
            // Both missing lists must already have been set by GetViewValues. JsonConvert.ToString
            // turns the serialized JSON into a quoted JSON string literal with escaped inner
            // quotes, and that literal is then wrapped in another pair of quotes.
            if (_missingPlugInGuidAndVersions.Any())
            {
                args += " --plugins=\"" + JsonConvert.ToString(JsonConvert.SerializeObject(_missingPlugInGuidAndVersions)) + "\"";
            }
            else
            {
                args += " --packages=\"" + JsonConvert.ToString(JsonConvert.SerializeObject(_missingPackages)) + "\"";
            }
#pragma warning disable S3358
            // Quotes inside the start arguments are backslash-escaped so they stay one argument.
            // For example, --project="C:\x.p" becomes --startArgs="--project=\"C:\x.p\"". The
            // installation name is the project file name without its extension.
            args += $" --version=\"{inspectionProfile}\"" + " --interactive"
                   + $" --installationName=\"{Path.GetFileNameWithoutExtension(_projectLocation)}\"" + $" --startArgs=\"{_startArgs.Replace("\"", "\\\"")}\"";
            return args;
#pragma warning restore S3358
        }

        private async Task<bool> ContinueCommand(Installation selectedItem)
        {
            var projectInspectorFactory = new ProjectInspectorFactory(_installerService, _customization);
            var inspector = projectInspectorFactory.Create(_projectLocation);
            string? inspectorProfile = null;
            try
            {
                // The exact profile is passed only when the selected installation lists it.
                // Otherwise, or when inspection throws, Start receives null.
                var exact = inspector.GetProfile();
                if (selectedItem.GetProfiles().Contains(exact))
                {
                    inspectorProfile = exact;
                }
            }
            catch
            {
                inspectorProfile = null;
            }

            bool started = false;
            try
            {
                // If Start throws, the error is shown and the dialog closes with false, so
                // OpenProjectAsync returns 1. If Start returns false, the dialog stays open for
                // another choice.
                started = await _installationTarget.Start(selectedItem, inspectorProfile, _projectLocation, _startArgs, _pidFile);
            }
            catch (Exception exception)
            {
                var message = string.Format(Resources.Sign_UnexpectedErrorOccured0, exception.Message);
                _dialogService.ShowMessage(message, Resources.Error, false, false, MessageBoxImage.None);
                _navigationService.CloseDialog("select-installation", false);
                return false;
            }

            if (started)
            {
                _navigationService.CloseDialog("select-installation", true);
            }
            // Every path returns false; whether the dialog closes is decided only through
            // CloseDialog.
            return false;
        }

        private SelectInstallationViewValues GetViewValues(string projectFile)
        {
            var localInstallations = _installationTarget.GetLocalInstallations(showWarning: false).ToList();
            Utils.ProjectInspector.ProjectInspector projectInspector = null;
            string descriptionText = null;
            string infoText = null;
            IEnumerable<Installation> suitableInstallations = Array.Empty<Installation>();

#pragma warning disable S3358 // Ternary operators should not be nested
            var projectName = Path.GetFileNameWithoutExtension(projectFile);
            var extension = Path.GetExtension(projectFile.TrimEnd(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar));
            extension = extension.Length > 0 ? extension[1..] : extension;
            var fileName = Path.GetFileName(projectFile.TrimEnd(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar));
#pragma warning restore S3358

            try
            {
                // Create factory from current project and services
                var projectInspectorFactory = new ProjectInspectorFactory(_installerService, _customization);
                // Create inspector from project file
                projectInspector = projectInspectorFactory.Create(projectFile);
                // The fallback chain is exact matches, then matches relaxed by customization, then
                // every local installation with _foundInstallation set to false. For example, with
                // no exact match and the customization flag unset, all local installations are
                // listed and the create button can appear.
                suitableInstallations = projectInspector.GetMatchingInstallations(localInstallations, false).ToList();
                _missingPlugInGuidAndVersions = projectInspector.PlugInGuidAndVersions;
                _missingPackages = projectInspector.MissingPackages;

                if (!suitableInstallations.Any())
                {
                    suitableInstallations = InstallationsWithCustomization(localInstallations, projectInspector);
                }

                if (!suitableInstallations.Any())
                {
                    _foundInstallation = false;
                    suitableInstallations = localInstallations;
                }

                // This branch is reached only when there are no local installations at all.
                if (!suitableInstallations.Any())
                {
                    descriptionText = string.Format(Resources.NoSuitableInstallationFoundForProject, fileName ?? "");
                }
                else
                {
                    descriptionText = string.Format(Resources.SelectOpen, fileName ?? "");
                }
            }
            catch (IOException)
            {
                // An IOException leaves the list empty and the description null, so the dialog
                // shows only this info text. Any other exception lists every local installation
                // and hides the create button.
                infoText = string.Format(Resources.InvalidProject, fileName ?? "");
            }
            catch
            {
                _foundInstallation = true;
                suitableInstallations = localInstallations;
                descriptionText = string.Format(Resources.SelectOpen, fileName ?? "");
            }
            // projectInspector can still be null here when creating it threw; GetProfile then
            // reports an unknown profile.
            return new SelectInstallationViewValues(suitableInstallations, descriptionText, infoText,
                                                    createNewButtonProperties: GetCreateNewButtonProperties(projectInspector));
        }

        private async Task<bool> HandleFbsWorkspace(string projectFile)
        {
            try
            {
                var content = _importExport.ImportFbsWorkspaceFile(projectFile);
                // References in the workspace are resolved against the workspace file's location
                // before they are used.
                var absoluteFileReferenceContent = content.CreateInstanceWithAbsolutePaths(projectFile);

                if (absoluteFileReferenceContent.Projects.Count == 0)
                {
                    string message = string.Format(Resources.NoProjectFoundIn_0, projectFile);
                    _dialogService.ShowMessage(message, Resources.Error, false, false, MessageBoxImage.None);

                    // An empty workspace shows an error but still returns true, which gives exit
                    // code 0.
                    return true;
                }

                if (absoluteFileReferenceContent.Projects.Count == 1)
                {
                    // With a single project, the current executable is relaunched with "--open
                    // --project=..." instead of showing the selection dialog in this process.
                    var process = _shellService.GetCurrentProcess();
                    var arguments = "--open --project=\"" + absoluteFileReferenceContent.Projects[0] + "\"";
                    var startInfo = new ProcessStartInfo(process.MainModule!.FileName!)
                    {
                        Arguments = arguments
                    };
                    var selectionProcess = new Process
                    {
                        StartInfo = startInfo
                    };

                    var started = _shellService.StartProcess(selectionProcess);
                    if (started)
                    {
                        return true;
                    }

                    _dialogService.ShowMessage(Resources.OpenProject_CouldNotStartInstallationSelection, Resources.Error, false, false, MessageBoxImage.Error);

                    return false;
                }
                // Each choice uses the project path as both key and value. A cancelled choice
                // (null) returns true without relaunching.
                var items = absoluteFileReferenceContent.Projects.Select(x => new KeyValuePair<string, string>(x, x));
                string? selectedProject = await _dialogService.GetChoiceAsync(items, Resources.SelectProject, Resources.SelectProject_Info);

                if (selectedProject == null)
                {
                    return true;
                }

                {
                    var process = _shellService.GetCurrentProcess();
                    var arguments = "--open --project=\"" + selectedProject + "\"";
                    var startInfo = new ProcessStartInfo(process.MainModule!.FileName !)
                    {
                        Arguments = arguments
                    };
                    var selectionProcess = new Process
                    {
                        StartInfo = startInfo
                    };

                    var started = _shellService.StartProcess(selectionProcess);
                    if (started)
                    {
                        return true;
                    }

                    _dialogService.ShowMessage(Resources.OpenProject_CouldNotStartInstallationSelection, Resources.Error, false, false, MessageBoxImage.Error);

                    return false;
                }
            }
            catch
            {
            }

            // Every path inside the try returns, so this is reached only after an exception, which
            // the empty catch swallows.
            _dialogService.ShowMessage(string.Format(Resources.OpenProject_ErrorWhileProcessing_0, _projectLocation), Resources.Error, false, false, MessageBoxImage.Error);

            return false;
        }

        private IEnumerable<Installation> InstallationsWithCustomization(List<Installation> localInstallations, Utils.ProjectInspector.ProjectInspector inspector)
        {
            IEnumerable<Installation> suitableInstallations = Array.Empty<Installation>();
            // Relaxed matching is tried only when the flag is set. The storage-profile variant
            // runs only when relaxed matching is still empty and the second value exists.
            if (_customization.IsFlagSet("App", "OpenProjectGreaterOrEqualEssentials"))
            {
                suitableInstallations = inspector.GetMatchingInstallations(localInstallations, true).ToList();
                if (!suitableInstallations.Any() && _customization.HasValue("App", "OpenProjectConsiderStorageProfile"))
                {
                    suitableInstallations = inspector.GetMatchingInstallations(localInstallations, true, true).ToList();
                }
            }
            return suitableInstallations;
        }

        private CreateSuitableInstallationButtonProperties GetCreateNewButtonProperties(Utils.ProjectInspector.ProjectInspector inspector)
        {
            var profile = GetProfile(inspector, out var tooltip, out var isWarning);

            // The button is shown only when no installation was found and the tool exists. It is
            // disabled when no profile is known.
            var enabled = !_foundInstallation && File.Exists(_cliFile);
            return new CreateSuitableInstallationButtonProperties {
                IsVisible =  enabled,
                IsDisabled = string.IsNullOrEmpty(profile),
                IsWarning = isWarning,
                ToolTip = tooltip
            };
        }

        private string GetProfile(Utils.ProjectInspector.ProjectInspector inspector, out string tooltip, out bool isWarning)
        {
            isWarning = false;
            tooltip = string.Empty;

            if (inspector != null)
            {
                var exactVersion = inspector.GetProfile();
                // GetProfile7's result takes precedence with no warning. The exact profile is used
                // only as a fallback and sets a mismatch warning tooltip. With neither profile, or
                // with a null inspector, the result is empty and the tooltip reports an unknown
                // profile.
                var deliveryVersion = inspector.GetProfile7();
                if (!string.IsNullOrEmpty(deliveryVersion))
                {
                    return deliveryVersion;
                }

                if (!string.IsNullOrEmpty(exactVersion))
                {
                    isWarning = true;
                    tooltip = string.Format(Resources.SuitableInstallationMismatchProfile, exactVersion);
                    return exactVersion;
                }
            }
            tooltip = Resources.SuitableInstallationUnknownProfile;
            return string.Empty;
        }
    }
}
