/*
 * Describes an add-on target installation found at a directory path, and gives the fixed folder
 * layout and executable name the installer uses for it. The path constructor reads the ".addon"
 * JSON file in that directory through GetProductId. It turns the recorded generation, patch,
 * hotfix, build, bitness and build tags into a product id. The installation id stays Guid.Empty
 * and the name stays null. Duplicate copies the product, location and id under a new name, and
 * SelectProfile finds a profile on the process command line.
 */
using ELREVIA.Installer.Utils;
using ELREVIA.Installer.Properties;
using System.CommandLine;

namespace ELREVIA.Installer;

internal sealed class ApaddonTargetInstallationInfo : IInstallationInfo2
{
    public IProductId ProductId { get; }

    public Guid InstallationId { get; }

    public string Name { get; }

    public string Location { get; }

    public string RelativeProfilesPath => "Profiles";

    public string RelativePluginsPath => "PlugIns";

    public string RelativeCommonPath => "Common";

    public string ExecutableFileName => "ELREVIA.exe";

    public string RootDirectory => Location;
    public string GatewayPLCDirectory => Path.Combine(Location, "GatewayPLC");
    public string LicensesDirectory => Path.Combine(Location, "Licenses");
    public string AdditionalRootDirectory
    {
        get
        {
            return ProductId.IsModular && !string.IsNullOrWhiteSpace(Name)
                ? Path.Combine(RootDirectory, "AdditionalFolders", Name.Trim())
                : RootDirectory;
        }
    }

    internal ApaddonTargetInstallationInfo(string targetPath)
        : this(GetProductId(targetPath), targetPath, Guid.Empty, null)
    {
    }

    internal ApaddonTargetInstallationInfo(ApaddonProductId productId, string location, Guid id, string name)
    {
        ProductId = productId;
        Location = location;
        // A blank or whitespace-only name is stored as null, so later checks treat it as absent.
        name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        Name = name;
        InstallationId = id;
    }

    public IInstallationInfo Duplicate(string name)
    {
        name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        return new ApaddonTargetInstallationInfo((ApaddonProductId)ProductId, Location, InstallationId, name);
    }

    private static ApaddonProductId GetProductId(string targetPath)
    {
        if (targetPath == null)
        {
            throw new ArgumentNullException(nameof(targetPath));
        }

        var targetInfo = Implementation.TargetInfo.LoadFromJson(Path.Combine(targetPath, ".addon"));
        // The target is accepted only when it is marked installed and still has an empty
        // installation id; in any other case this throws, with the directory in the message.
        if (!targetInfo.IsInstalled || targetInfo.InstallationId != Guid.Empty)
        {
            throw new InvalidOperationException(string.Format(Resources.NoValidInstallationFoundInDirectory0, targetPath));
        }

        var elreviaInfo = targetInfo.ElreviaInfo;
        var buildType = !string.IsNullOrWhiteSpace(elreviaInfo.BuildType)
            ? elreviaInfo.BuildType?.Trim()
            : null;
        var branchName = !string.IsNullOrWhiteSpace(elreviaInfo.BranchName)
            ? $"({elreviaInfo.BranchName.Trim()})"
            : null;
        // The build type and the bracketed branch are joined by a space, and nulls are skipped: "
        // Release " with "main" gives "Release (main)", and a branch alone gives "(main)". With
        // neither, the result is an empty string, which is turned into null below.
        var tag = string.Join(' ', new string?[] { buildType, branchName }.Where(s => s != null));
        if (string.IsNullOrWhiteSpace(tag))
        {
            tag = null;
        }

        return new ApaddonProductId
        (
            elreviaInfo.GetGeneration(),
            new Version(elreviaInfo.GetPatch(), elreviaInfo.GetHotfix(), elreviaInfo.Build.GetValueOrDefault(), 0),
            elreviaInfo.GetBit(),
            tag
        );
    }


    public string SelectProfile(IEnumerable<string> availableProfiles, string executableName, StartupContext context)
    {
        var command = new RootCommand("");
        command.AddOption(new Option<string>("--profile", default(string)));
        // The tokens come from the current process arguments, parsed against a command that
        // declares only a --profile option.
        var tokens = command.Parse(Environment.GetCommandLineArgs()).Tokens;
        return CommandLineHelper.GetProfileFromCommandLineTokens(tokens, availableProfiles);
    }
}
