/*
 * Finds installations that provide given types or plugins and writes them to an output file or the
 * console. Type and plugin switches are mutually exclusive. Plugins are parsed when either plugin
 * switch is set; otherwise types are parsed, even if no type switch was given. The parsed ids go
 * to GetMatchingInstallations in the argument for their kind, and any exception is reduced to its
 * message and -1.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using ELREVIA.Installer.Services;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Command to search for installation that provide a certain type or plugin.
    /// </summary>
    public sealed class SearchInstallationCommand : Command
    {
        private readonly IInstallerService _installerService;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        public SearchInstallationCommand(IInstallerService installerService, Microsoft.Extensions.Logging.ILogger<SearchInstallationCommand> logger) : base("--searchInstallation", Resources.SearchInstallationSwitchDescription)
        {
            _installerService = installerService;
            _logger = logger;

            AddOption(new TypesOption());
            AddOption(new TypeFileOption());
            AddOption(new PluginsOption());
            AddOption(new PluginFileOption());
            AddOption(new OutputFileOption());

            Handler = CommandHandler.Create<SearchInstallationCommandParameters>(SearchInstallationAsync);
        }

        /// <summary>
        /// Searches all installations that provide certain types or plugins
        /// </summary>
        /// <param name="args">Types or plugins to search for, the output file and the console for logging</param>
        public async Task<int> SearchInstallationAsync(SearchInstallationCommandParameters args)
        {
            try
            {
                IEnumerable<GuidAndVersion> guids = null;
                IEnumerable<IInstallation> installations = null;

                // Type and plugin switches cannot be combined. In that case the error is
                // written and the method returns -1.
                if ((args.Types != null || args.TypeFile != null) && (args.Plugins != null || args.PluginFile != null))
                {
                    args.Console.Error.Write(string.Format(Resources.SwitchesMutuallyExclusiveError_4, "--plugins", "--pluginFile", "--types", "--typeFile"));
                    return -1;
                }
                else if (args.Plugins != null || args.PluginFile != null)
                {
                    guids = await Common.ParsePlugins(args.Plugins, args.PluginFile, args.Console, _logger);

                    // A null result means parsing failed and was already reported, so -1 is
                    // returned without searching.
                    if (guids == null)
                    {
                        return -1;
                    }

                    // Plugin ids go in the second argument with null for types; the type branch
                    // below does the reverse.
                    installations = _installerService.GetMatchingInstallations(null, guids);
                }
                else
                {
                    guids = await Common.ParseTypes(args.Types, args.TypeFile, args.Console, _logger);

                    if (guids == null)
                    {
                        return -1;
                    }

                    installations = _installerService.GetMatchingInstallations(guids, null);
                }

                await Common.WriteOutput(installations, args.OutputFile, args.Console);
                return 0;
            }
            catch (Exception ex)
            {
                args.Console.Error.Write(ex.Message);
                return -1;
            }
        }
    }

    /// <summary>
    /// The handler binding fills these properties from the parsed options and the console. A switch
    /// left out leaves its property null, which the mutual-exclusion check relies on.
    /// </summary>
    public sealed class SearchInstallationCommandParameters
    {
        public string Types { get; set; }
        public FileInfo TypeFile { get; set; }
        public string Plugins { get; set; }
        public FileInfo PluginFile { get; set; }
        public FileInfo OutputFile { get; set; }
        public IConsole Console { get; set; }
    }
}
