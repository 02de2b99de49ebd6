/*
 * For each non-empty sandbox root directory, finds or downloads the sandbox prerequisites
 * installer, asks the user to confirm it, and runs it silently into a new folder under Program
 * Files (x86). GetExecutableAsync looks in the directory first and otherwise downloads an
 * installer through the sandbox service on the configured setup channel; it throws when neither
 * gives a file. ExecuteSetup builds the silent arguments and treats exit code 0 as success.
 * GetTargetDirectory picks an unused folder name. A declined confirmation throws
 * OperationCanceledException and ends the whole run, while errors while running a setup only make
 * the result false.
 */
using Deployment.Repository;
using ELREVIA.Installer.Exceptions;
using ELREVIA.Installer.Implementation;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.Filesystem;
using ELREVIA.Installer.Services.Sandbox;
using ELREVIA.Installer.Utils;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.Services
{
    internal sealed class InstallPrerequisitesActionRunner : InstallationActionRunnerBase<InstallPrerequisitesAction>
    {
        private readonly IShellService _shellService;
        private readonly ISandBoxService _sandBoxService;
        private readonly ISettingsProvider _settingsProvider;
        private readonly IDialogService _dialogService;
        private readonly ILockFileService _lockFileService;

        public InstallPrerequisitesActionRunner(CommunityToolkit.Mvvm.Messaging.IMessenger messenger, IShellService shellService,
            ISandBoxService sandBoxService, ISettingsProvider settingsProvider, IDialogService dialogService, ILockFileService lockFileService)
            : base(messenger)
        {
            _shellService = shellService;
            _sandBoxService = sandBoxService;
            _settingsProvider = settingsProvider;
            _dialogService = dialogService;
            _lockFileService = lockFileService;
        }

        protected override string TaskName => Resources.Title_SoftwareInstallation;

        protected override async Task<bool> RunInternal(InstallPrerequisitesAction action, ObservableTask observable)
        {
            observable.Description = Resources.PreparingPrerequisites;
            // Cancelling is switched off before any download or setup starts.
            observable.CanCancel = false;

            bool result = true;

            // Null and empty entries are skipped, so every directory handled below has a non-empty
            // path, though the folder itself may not exist.
            foreach (string sandboxRootDir in action.SandboxRootDirs.Where(x => !string.IsNullOrEmpty(x)))
            {
                // When no installer is found or downloaded, RepositoryNoSuchArtifactException is
                // thrown here, outside the try block, and ends the run.
                string executable = await GetExecutableAsync(sandboxRootDir, observable);
                _lockFileService.Lock(executable);
                if(! await _dialogService.ConfirmStartExecutable(executable, observable))
                {
                    _lockFileService.Unlock(executable);
                    // Declining ends the whole run by exception instead of moving on to the next
                    // sandbox, after releasing the lock.
                    throw new OperationCanceledException(string.Format(Resources.UserDeniedStartOf0, executable));
                }

                observable.Description = Resources.InstallingPrerequisites;

                try
                {
                    // When the sandbox info cannot be read this is null, and the setup is started
                    // without an INSTALLDIR argument.
                    string targetDirectory = GetTargetDirectory(sandboxRootDir);

                    //start installer
                    bool success = ExecuteSetup(executable, targetDirectory);
                    _lockFileService.Unlock(executable);
                    result &= success;
                }
                catch
                {
                    // Any exception while picking the folder or running the setup marks the run as
                    // failed, but the loop goes on with the next sandbox.
                    result = false;
                }
                finally
                {
                    //remove installer again from sandbox if it was directly downloaded into directory as therefore is superfluous
                    if (string.IsNullOrEmpty(sandboxRootDir) || !Directory.Exists(sandboxRootDir))
                    {
                        // Errors while deleting are swallowed, so cleanup never changes the
                        // result.
                        try
                        {
                            if (!string.IsNullOrEmpty(executable))
                                File.Delete(executable);
                        }
                        catch { }
                    }
                }
            }

            return result;
        }



        /// <summary>
        /// Returns the path of an existing or newly downloaded prerequisites installer, or throws
        /// when there is none.
        /// </summary>
        private async Task<string> GetExecutableAsync(string sandboxRootDir, ObservableTask observable)
        {
            string executable = null;

            // First try to find the installer in the directory of the sandbox
            if (!string.IsNullOrEmpty(sandboxRootDir) && Directory.Exists(sandboxRootDir))
            {
                // The pattern has no extension, so any top-level file whose name contains the text
                // matches; with several matches the first one enumerated is used.
                executable = Directory.EnumerateFiles(sandboxRootDir, "*ELREVIA Sandbox Prerequisites*", SearchOption.TopDirectoryOnly).FirstOrDefault();
            }

            // If the installer is not present, download fresh one
            if (executable == null)
            {
                observable.Description = Resources.DownloadingPrerequisites;
                try
                {
                    // For a missing directory the newest prerequisites are downloaded; for an
                    // existing sandbox the prerequisites matching that sandbox are downloaded.
                    // Both use the setup channel from the settings.
                    if (string.IsNullOrEmpty(sandboxRootDir) || !Directory.Exists(sandboxRootDir))
                    {
                        // Download prerequisites directly in directory
                        sandboxRootDir = !string.IsNullOrEmpty(sandboxRootDir) ? sandboxRootDir : Path.GetTempPath();
                        executable = await _sandBoxService.DownloadNewestPrerequisitesAsync(sandboxRootDir, this._settingsProvider.GetSettings().SetupChannel);
                    }
                    else
                    {
                        executable = await _sandBoxService.DownloadPrerequisitesForSandboxAsync(sandboxRootDir, this._settingsProvider.GetSettings().SetupChannel);
                    }
                }
                catch { }
            }

            if(executable == null)
            {
                string message;
                // The message names the sandbox version when the info can be read, and the "cannot
                // parse version" text otherwise.
                if(SandboxUtils.TryGetInfo(sandboxRootDir, out TargetInfo info))
                {
                    message = string.Format(Resources.PrerequisitesFor_0_NotFound, info.ElreviaInfo.Version);
                }
                else
                {
                    message = string.Format(Resources.PrerequisitesFor_0_NotFound, Resources.CanNotParseVersion);
                }
                throw new RepositoryNoSuchArtifactException(message);
            }

            return executable;
        }

        /// <summary>
        /// Runs the installer synchronously with the same silent arguments as the Gateway setup.
        /// For example, target "C:\X" adds ` /v"INSTALLDIR=\"C:\X\""` after ` /s /v/qn`.
        /// </summary>
        private bool ExecuteSetup(string executable, string targetDirectory)
        {
            StringBuilder argsBuilder = new StringBuilder();

            argsBuilder.Append(" /s /v/qn");
            if (!string.IsNullOrEmpty(targetDirectory))
            {
                argsBuilder.Append($" /v\"INSTALLDIR=\\\"{targetDirectory}\\\"\"");
            }

            ProcessStartInfo procStartInfo = new System.Diagnostics.ProcessStartInfo(executable)
            {
                Arguments = argsBuilder.ToString()
            };

            var proc = new System.Diagnostics.Process { StartInfo = procStartInfo };

            // Only a return code of 0 from RunProcess counts as a successful installation.
            int resultCode = _shellService.RunProcess(proc);

            // Execute installation
            return resultCode == 0;
        }

        /// <summary>
        /// Works like the Gateway folder choice but under "Prerequisites". For example, if "ELREVIA
        /// 1.2" already exists and "ELREVIA 1.2_1" does not, the result is "ELREVIA 1.2_1".
        /// </summary>
        private string GetTargetDirectory(string sandboxRootDir)
        {
            if (!SandboxUtils.TryGetInfo(sandboxRootDir, out TargetInfo info))
                return null;

            string targetDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "ELREVIA Sandbox", "Prerequisites", $"ELREVIA {info.ElreviaInfo.Version}");
            if (Directory.Exists(targetDirectory))
            {
                int count = 1;
                while (Directory.Exists(targetDirectory + "_" + count.ToString()))
                {
                    count++;
                }
                targetDirectory = targetDirectory + "_" + count.ToString();
            }

            return targetDirectory;
        }
    }
}
