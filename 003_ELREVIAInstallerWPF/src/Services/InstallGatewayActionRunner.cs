/*
 * Runs a silent Gateway setup for each sandbox directory in the action. Each setup is either an
 * installer found in that directory or one downloaded from the setup channel set in the settings.
 * RunInternal drives the loop and picks a target folder per sandbox through GetTargetDirectory.
 * When a download is needed, DownloadSetup looks up the channel's repository and fetches the
 * artifact for the sandbox's version. ExecuteSetup locks the executable, asks the user to confirm,
 * runs it and unlocks it. Setup results are combined with AND, so one failed setup makes the run
 * return false, while a failed download ends the run at once.
 */
using Deployment.Repository;
using Deployment.Repository.Setup;
using Deployment.Search.Setup.SearchCriteria;
using ELREVIA.Installer.Exceptions;
using ELREVIA.Installer.Implementation;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.Filesystem;
using ELREVIA.Installer.Utils;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.Services
{
    internal class InstallGatewayActionRunner : InstallationActionRunnerBase<InstallGatewayAction>
    {
        private readonly ISettingsProvider _settingsProvider;
        private readonly IDialogService _dialogService;
        private readonly IShellService _shellService;
        private readonly ISetupRepositoryProvider _setupRepositoryProvider;
        private readonly ILockFileService _lockFileService;

        public InstallGatewayActionRunner(CommunityToolkit.Mvvm.Messaging.IMessenger messenger,
            ISettingsProvider settingsProvider, IDialogService dialogService, IShellService shellService, ISetupRepositoryProvider setupRepositoryProvider, ILockFileService lockFileService) 
            : base(messenger)
        {
            this._settingsProvider = settingsProvider;
            this._dialogService = dialogService;
            this._shellService = shellService;
            this._setupRepositoryProvider = setupRepositoryProvider;
            this._lockFileService = lockFileService;
        }

        protected override string TaskName => Resources.Title_SoftwareInstallation;

        protected override async Task<bool> RunInternal(InstallGatewayAction action, ObservableTask observable)
        {
            // Cancelling is switched off for the whole run; the description switches to the
            // download text when a download is needed and back to the install text in
            // ExecuteSetup.
            observable.CanCancel = false;
            observable.Description = Resources.InstallingGateway;
            bool result = true;

            // The result starts as true, so an empty directory list returns true without running
            // anything.
            foreach(string directory in action.SandboxDirectories)
            {
                // The target directory is worked out before the setup search; without readable
                // sandbox info it stays null and the setup uses its default directory.
                string targetDirectory = GetTargetDirectory(directory);
                
                
                //first check if setup exists inside sandbox
                string exe = Directory.EnumerateFiles(directory, "*ELREVIA Gateway*.exe").FirstOrDefault();
                // EnumerateFiles without a search option looks only at the top level, and with
                // several matching names the first one enumerated is used. A failing local setup
                // only clears the result; unlike the downloaded case below, it raises no OnError.
                if(exe != null)
                {
                    // If installer exists, just use that
                    result &= await ExecuteSetup(exe, observable, targetDirectory);
                }
                else
                {
                    // If not download it
                    observable.Description = Resources.DownloadingGatewaySetup;
                    // DownloadSetup returns null both for an unknown channel and for a sandbox
                    // whose info cannot be read.
                    string setup = await DownloadSetup(directory, observable);
                    if (setup == null)
                    {
                        // A failed download stops the loop, so the remaining directories are not
                        // processed and earlier results are dropped in favour of Fail's return
                        // value.
                        return Fail(observable, string.Format(Resources.Setup_0_for_1_CouldNotBeDownloaded, Resources.Gateway, directory));
                    }

                    bool success = await ExecuteSetup(setup, observable, targetDirectory);
                    if (!success)
                    {
                        // A failing downloaded setup is reported as an error, but the loop
                        // continues with the next directory.
                        observable.OnError(new InvalidOperationException(string.Format(Resources.Setup_0_CouldNotBeInstalled, setup)));
                    }
                    result &= success;
                }
            }

            return result;
        }

        private async Task<bool> ExecuteSetup(string executable, ObservableTask observable, string targetDirectory = null)
        {
            // The lock is taken before the confirmation dialog, and both return paths of this
            // method release it.
            _lockFileService.Lock(executable);
            // Ask if the installer should be executed
            if (!await this._dialogService.ConfirmStartExecutable(executable, observable))
            {
                _lockFileService.Unlock(executable);
                return Fail(observable, Resources.InstallationAbortedByUser);
            }

            observable.Description = Resources.InstallingGateway;

            StringBuilder args = new StringBuilder();
            // With targetDirectory "C:\X" the arguments become ` /s /v/qn
            // /v"INSTALLDIR=\"C:\X\""`; the escaped inner quotes keep a path with spaces together
            // as one value.
            args.Append(" /s /v/qn");
            if (!string.IsNullOrEmpty(targetDirectory))
            {
                args.Append($" /v\"INSTALLDIR=\\\"{targetDirectory}\\\"\"");
            }

            //start installer
            var procStartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = executable,
                Arguments = args.ToString()
            };

            // The process exit code is compared with 0, and any other code counts as a failed
            // setup.
            bool success = (this._shellService.RunProcess(new System.Diagnostics.Process { StartInfo = procStartInfo }) == 0);
            _lockFileService.Unlock(executable);
            return success;
        }

        /// <summary>
        /// Returns the path of the downloaded setup, or null when the channel is unknown or the
        /// sandbox info cannot be read.
        /// </summary>
        private async Task<string> DownloadSetup(string sandboxDirectory, ObservableTask observable)
        {
            //download and save installer from setup feed
            string channelId = this._settingsProvider.GetSettings().SetupChannel;
            // The repository is looked up by the channel id taken from the current settings.
            var setupRepository = _setupRepositoryProvider[channelId];
            if (setupRepository == null)
            {
                // Fail's return value is dropped here; the null return is what tells RunInternal
                // that the download failed.
                Fail(observable, string.Format(Resources.Channel0NotKnown, channelId));
                return null;
            }

            SetupDownloader setupDownloader = new SetupDownloader();
            string setup = null;
            if (SandboxUtils.TryGetInfo(sandboxDirectory, out TargetInfo targetInfo))
            {
                // The artifact name is fixed and the version comes from the sandbox's own info, so
                // the setup matches the sandbox version; the sandbox directory is passed on to the
                // downloader.
                setup = await setupDownloader.DownloadSetupArtifact(_setupRepositoryProvider, setupRepository, "ELREVIA Gateway", targetInfo.ElreviaInfo.Version, sandboxDirectory);
            }

            return setup;
        }

        /// <summary>
        /// Builds a per-version install folder under Program Files (x86) for the sandbox at
        /// sandboxRootDir.
        /// </summary>
        private string GetTargetDirectory(string sandboxRootDir)
        {
            // Without readable sandbox info no target directory is given.
            if (!SandboxUtils.TryGetInfo(sandboxRootDir, out TargetInfo info))
            {
                return null;
            }

            // For version 1.2 this gives "<Program Files (x86)>\ELREVIA Sandbox\Gateway
            // PLC\ELREVIA 1.2".
            string targetDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "ELREVIA Sandbox", "Gateway PLC", $"ELREVIA {info.ElreviaInfo.Version}");
            // An existing folder is never reused; a free numeric suffix is picked instead, e.g.
            // "ELREVIA 1.2" and "ELREVIA 1.2_1" existing gives "ELREVIA 1.2_2".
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
