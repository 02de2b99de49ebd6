/*
 * A command-line command that tells whether an installation of a given product can be created from
 * a setup channel. The handler resolves the channel from --channel or a channel file, and uses the
 * setup channel from the global settings when neither names one. It then builds a product id,
 * either from --productId or from six separate product parts, and asks the installer service. The
 * answer is written to standard output and also sets the exit code, so a script can use either
 * one.
 */
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ELREVIA.Installer;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Services;
using Deployment.Repository.Setup;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Tells whether an installation of a product can be created: prints true or false and ends
    /// with 0 when it can, 1 when it can't and -1 on wrong arguments.
    /// </summary>
    public sealed class CanCreateInstallationCommand : Command
    {
        private readonly IInstallerService _installerService;
        private readonly ISettingsProvider _settingsProvider;
        /// <summary>
        /// The providers are queried together through extension methods to parse or build product
        /// ids.
        /// </summary>
        private readonly IEnumerable<IInstallationProvider> _installationProviders;

        public CanCreateInstallationCommand(IInstallerService installerService, ISettingsProvider settingsProvider, IEnumerable<IInstallationProvider> installationProviders)
            : base(Constants.CanCreateInstallationSwitch, Resources.CanCreateInstallationSwitchDescription)
        {
            _installerService = installerService;
            _settingsProvider = settingsProvider;
            _installationProviders = installationProviders;

            // Options are registered by name, and the handler reads them back from the parse
            // result by the same constant names.
            AddOption(new ChannelOption());
            AddOption(new ChannelFileOption());
            AddOption(new ProductIdOption());
            AddOption(new Option<string>(Constants.ProductOption, Resources.ProductOptionDescription));
            AddOption(new Option<string>(Constants.GenerationOption, Resources.GenerationOptionDescription));
            AddOption(new Option<int>(Constants.BitOption, Resources.BitOptionDescription));
            AddOption(new Option<int>(Constants.PatchOption, Resources.PatchOptionDescription));
            AddOption(new Option<int>(Constants.HotfixOption, Resources.HotfixOptionDescription));
            AddOption(new Option<int>(Constants.BuildOption, Resources.BuildOptionDescription));

            // System.CommandLine binds the parameters type from the parsed options, and the
            // handler's int result becomes the exit code.
            Handler = CommandHandler.Create<CanCreateInstallationCommandParameters>(CanCreateInstallationAsync);
        }

        public async Task<int> CanCreateInstallationAsync(CanCreateInstallationCommandParameters args)
        {
            var parse = args.Parse;
            var channel = await Common.ParseChannel(parse.ValueForOption<string>(Constants.ChannelOption), parse.ValueForOption<FileInfo>(Constants.ChannelFileOption), args.Console);
            // Null marks an argument error and ends with -1; an empty string instead means no
            // channel was given, which the next step handles.
            if (channel == null)
            {
                return -1;
            }

            if (channel.Length == 0)
            {
                // Falls back to the setup channel of the global settings, or to an empty string if
                // that is null, so the service below receives a non-null channel.
                channel = _settingsProvider.GetSettings().SetupChannel ?? string.Empty;
            }

            var productId = GetProductId(parse, args.Console);
            if (productId == null)
            {
                return -1;
            }

            var result = await _installerService.CanCreateInstallationAsync(productId, channel);
            // Writes the bare word without a newline, so a caller that captures the output gets
            // exactly true or false.
            args.Console.Out.Write(result ? "true" : "false");
            return result ? 0 : 1;
        }

        /// <summary>
        /// Either --productId alone or all six parts of the product; null (reported) otherwise.
        /// </summary>
        private IProductId? GetProductId(ParseResult parse, IConsole console)
        {
            // All six of these options must be given together, and none of them may be combined
            // with --productId.
            var parts = new[] { Constants.ProductOption, Constants.GenerationOption, Constants.BitOption, Constants.PatchOption, Constants.HotfixOption, Constants.BuildOption };
            var partList = string.Join(", ", parts);
            var productIdString = parse.ValueForOption<string>(Constants.ProductIdOption);

            if (productIdString != null)
            {
                // A method group is passed to Any: any part option given alongside --productId is
                // an error.
                if (parts.Any(parse.HasOption))
                {
                    console.Error.Write(string.Format(Resources.IfOption_0_ThenNot_1_Multi, Constants.ProductIdOption, partList));
                    return null;
                }

                // A value that no provider can parse is reported, and null is still returned, so
                // the caller exits with -1.
                var parsed = _installationProviders.ParseProductId(productIdString);
                if (parsed == null)
                {
                    console.Error.Write(string.Format(Resources.CLIError_InvalidValueForOption_0_1, Constants.ProductIdOption, productIdString));
                }
                return parsed;
            }

            // For example, --product and --bit alone fail here, because all six parts are needed.
            if (!parts.All(parse.HasOption))
            {
                console.Error.Write(string.Format(Resources.IfNotOption_0_Then_1_Multi, Constants.ProductIdOption, partList));
                return null;
            }

            // The first three parts form a setup key, from which the providers derive a product
            // key; patch, hotfix and build then form the version.
            var productKey = _installationProviders.GetProductKey(new SetupKey
            {
                Product = parse.ValueForOption<string>(Constants.ProductOption),
                Generation = parse.ValueForOption<string>(Constants.GenerationOption),
                Bit = parse.ValueForOption<int>(Constants.BitOption)
            });
            // A setup key that no provider recognises is reported here, before any version is
            // built.
            if (productKey == null)
            {
                console.Error.Write(Resources.ProductKeyNotParsed);
                return null;
            }

            var productVersion = _installationProviders.GetProductVersion(productKey,
                parse.ValueForOption<int>(Constants.PatchOption),
                parse.ValueForOption<int>(Constants.HotfixOption),
                parse.ValueForOption<int>(Constants.BuildOption),
                "");
            // Combines the key and the version into the id handed to the installer service.
            return _installationProviders.GetProductId(productKey, productVersion);
        }
    }
}
