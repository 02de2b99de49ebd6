/*
 * Implements the --selfUpdate command, which checks the "Releases" source for a newer tool
 * version, downloads it with console progress and then starts it. The constructor registers the
 * options, and the handler binds them by name onto UpdateCommandParameters before Update runs.
 * Update stops before downloading if any registered installation provider supports only versions
 * older than the update.
 */
using ValreFen.CLI;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Services;
using System.CommandLine;
using System.CommandLine.Invocation;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class UpdateCommand : Command
    {
        /// <summary>
        /// Default parameter for command line system.
        /// </summary>
        private readonly IUpdater _updater;
        /// <summary>
        /// Each provider's SupportedInstallerVersion is compared with the update version, so one
        /// provider can block the whole update.
        /// </summary>
        private readonly IEnumerable<IInstallationProvider> _installationProviders;

        /// <summary>
        /// Constructor for the self updater command.
        /// </summary>
        public UpdateCommand(IUpdater updater, IEnumerable<IInstallationProvider> installationProviders)
            : base("--selfUpdate", Resources.SelfUpdateSwitchDescription)
        {
            _updater = updater;
            _installationProviders = installationProviders;

            // Options for certificate verification
            Option<string> thumbPrintOption = new Option<string>("--thumbprint", Resources.ThumbprintOptionDescription);
            this.AddOption(thumbPrintOption);
            Option<bool> certValidationOption = new Option<bool>("--skipCertValidation", Resources.SkipCertValidationOptionDescription);
            this.AddOption(certValidationOption);
            // Option names must match the UpdateCommandParameters property names, because
            // CommandHandler.Create binds parsed values to those properties by name.
            this.AddOption(new InteractiveOption());

            // Handler to be called if the switch selfUpdate is found.
            Handler = CommandHandler.Create<UpdateCommandParameters>(Update);

        }

        /// <summary>
        /// Update function for the self update feature.
        /// </summary>
        /// <param name="args">commandline arguments.</param>
        /// <returns>0 if the update was successful, -1 otherwise.</returns>
        public async Task<int> Update(UpdateCommandParameters args)
        {
            args.Console.Out.Write(Resources.CheckingForUpdates + "\n");
            if (await _updater.CheckForUpdatesAsync("Releases"))
            {
                var updateVersion = _updater.GetUpdateVersion();

                // A null provider list counts as no restriction. For example, a provider
                // supporting up to 3.1 blocks an update to 3.2.
                if (_installationProviders?.Any(p => p.SupportedInstallerVersion < updateVersion) ?? false)
                {
                    // Only the first blocking provider is named in the message, even if several
                    // are older than the update.
                    var firstUnsupportedInstallerProvider = _installationProviders.First(p => p.SupportedInstallerVersion < updateVersion);
                    args.Console.Out.Write("\n" + string.Format(Resources.Update_0_NotSupportedBy_1, updateVersion, firstUnsupportedInstallerProvider.Identifier) + "\n");
                    return -1; // cancel update
                }

                using var cancellationTokenSource = new CancellationTokenSource();

                args.Console.Out.Write("\n" + Resources.DownloadingUpdate + "\n");
                // The percentage is truncated to an int, and the leading "\r" overwrites the same
                // console line. For example, 512 of 2048 received prints "25 %".
                var repoProgress = new RepositoryProgress(info => args.Console.Out.Write($"\r{(int)(100 * ((double)info.Received / info.Total)).Value} %"));
                string? result = await _updater.DownloadUpdateAsync(repoProgress, cancellationTokenSource.Token);
                // An empty or null download result counts as failure, and DenyUpdate is called
                // before the failure message is printed.
                if (!string.IsNullOrEmpty(result))
                {
                    args.Console.Out.Write("\n" + Resources.Updating + "\n");
                    if (_updater.StartUpdate(cancellationTokenSource.Token))
                    {
                        // Only a started update returns 0. If StartUpdate returns false, control
                        // falls through to the final -1 without a further message.
                        return 0;
                    }
                }
                else
                {
                    _updater.DenyUpdate();
                    args.Console.Out.Write("\n" + Resources.DownloadFailed + "\n");
                }
                
            }
            else
            {
                args.Console.Out.Write("\n" + Resources.NoUpdatesFound + "\n");
            }

            return -1;
        }
    }

    public sealed class UpdateCommandParameters
    {
        public string Thumbprint { get; set; }
        public bool SkipCertValidation { get; set; }
        public bool Interactive { get; set; }
        public IConsole Console { get; set; }

    }
}
