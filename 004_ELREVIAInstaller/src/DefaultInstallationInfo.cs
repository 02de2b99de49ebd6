/*
 * Describes a regular installation in a location folder, keyed by a product id built from a setup
 * artifact id. The program root is an "ELREVIA" subfolder, while the gateway and license folders
 * stay directly in the location. A modular product with a name gets a folder of its own under the
 * root. Instances cannot be changed after they are made: Duplicate makes a copy with a new name,
 * and SelectProfile picks a profile from the process command line.
 */
using System.CommandLine;
using ELREVIA.Installer.Utils;
using Deployment.Repository;
using Deployment.Repository.Setup;

namespace ELREVIA.Installer;
internal sealed class DefaultInstallationInfo : IInstallationInfo2
{
    private readonly DefaultProductId _productId;
    public IProductId ProductId => _productId;

    public Guid InstallationId { get; }

    public string Name { get; }

    public string Location { get; }


    /// <summary>
    /// Unlike the other installation kinds, the root is the "ELREVIA" subfolder of Location.
    /// </summary>
    public string RootDirectory => Path.Combine(Location, "ELREVIA");
    public string AdditionalRootDirectory
    {
        get
        {
            return ProductId.IsModular && !string.IsNullOrWhiteSpace(Name)
                ? Path.Combine(RootDirectory, "AdditionalFolders", Name.Trim())
                : RootDirectory;
        }
    }

    public string RelativeProfilesPath => "Profiles";

    public string RelativePluginsPath => "PlugIns";

    public string RelativeCommonPath => "Common";

    public string ExecutableFileName => "ELREVIA.exe";

    /// <summary>
    /// Gateway and license folders sit directly under Location, not under the "ELREVIA" root.
    /// </summary>
    public string GatewayPLCDirectory => Path.Combine(Location, "GatewayPLC");
    public string LicensesDirectory => Path.Combine(Location, "Licenses");

    /// <summary>
    /// Wraps the setup artifact id in a DefaultProductId and hands over to the main constructor.
    /// </summary>
    internal DefaultInstallationInfo(ArtifactId<SetupKey, SetupVersion> setupId, string location, Guid id, string name)
        : this(new DefaultProductId(setupId), location, id, name)
    {
    }

    public DefaultInstallationInfo(DefaultProductId productId, string location, Guid id, string name)
    {
        _productId = productId;
        Location = location;

        // A whitespace-only name becomes null and any other name is trimmed, so Name never has
        // spaces at either end.
        name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        Name = name;
        InstallationId = id;
    }

    public IInstallationInfo Duplicate(string name)
    {
        name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        // The copy keeps the product id, location and installation id; only the name changes.
        return new DefaultInstallationInfo(_productId, Location, InstallationId, name);
    }

    public string SelectProfile(IEnumerable<string> availableProfiles, string executableName, StartupContext context)
    {
        var command = new RootCommand("");
        command.AddOption(new Option<string>("--profile", default(string)));
        // Tokens are parsed from the current process arguments, and only a --profile option is
        // declared for them.
        var tokens = command.Parse(Environment.GetCommandLineArgs()).Tokens;
        return CommandLineHelper.GetProfileFromCommandLineTokens(tokens, availableProfiles);
    }
}
