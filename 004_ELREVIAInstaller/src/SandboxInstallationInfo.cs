/*
 * Describes a sandbox installation whose root is the location itself, with the same profile,
 * plug-in and common subfolder names as the other installation kinds. The path constructor reads
 * the ".addon" JSON file twice: once for the product id and once for the recorded installation id.
 * It throws if the target is not marked installed. When no name is given, the constructor takes
 * the first additional folder found for the instance. All four identity properties have setters,
 * so changing Location or Name later also moves every directory derived from them.
 */
using ELREVIA.Installer.Utils;
using ELREVIA.Installer.Properties;
using System.CommandLine;

namespace ELREVIA.Installer;

public sealed class SandboxInstallationInfo : ISandboxInstallationInfo
{
    public IProductId ProductId { get; set; }

    public Guid InstallationId { get; set; }

    public string Name { get; set; }

    public string Location { get; set; }


    public string RootDirectory => Location;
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

    public string GatewayPLCDirectory => Path.Combine(Location, "GatewayPLC");
    /// <summary>
    /// RootDirectory is the same as Location here, so this points to the same folder as combining
    /// with Location would.
    /// </summary>
    public string LicensesDirectory => Path.Combine(RootDirectory, "Licenses");

    public IInstallationInfo Duplicate(string name)
    {
        name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        // ProductId is cast to SandboxProductId, so an IProductId of another type set through the
        // setter makes this throw. A blank name becomes null, and the constructor then picks the
        // first additional folder again.
        return new SandboxInstallationInfo((SandboxProductId)ProductId, Location, InstallationId, name);
    }

    public string SelectProfile(IEnumerable<string> availableProfiles, string executableName, StartupContext context)
    {
        var command = new RootCommand("");
        command.AddOption(new Option<string>("--profile", default(string)));
        var tokens = command.Parse(Environment.GetCommandLineArgs()).Tokens;
        return CommandLineHelper.GetProfileFromCommandLineTokens(tokens, availableProfiles);
    }

    /// <summary>
    /// Both helpers load the same ".addon" file. Unlike the add-on target kind, a non-empty
    /// installation id is accepted and kept.
    /// </summary>
    internal SandboxInstallationInfo(string targetPath)
        : this(GetProductId(targetPath), targetPath, GetInstallationId(targetPath), null)
    {
    }

    internal SandboxInstallationInfo(SandboxProductId productId, string location, Guid id, string name)
    {
        ProductId = productId;
        Location = location;

        // ProductId and Location are set before this point because the folder lookup receives this
        // partly built instance, and Name is still null when it runs.
        if (name == null)
        {
            var additionalFolders = InstallationInfoExtensions.GetAdditionalFolders(this);
            var firstAdditionalFolder = additionalFolders.FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(firstAdditionalFolder))
            {
                name = firstAdditionalFolder;
            }
        }

        // A folder name found above is trimmed just like a name that was passed in. If none is
        // found and none was passed, Name stays null.
        name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        Name = name;
        InstallationId = id;
    }

    private static SandboxProductId GetProductId(string targetPath)
    {
        if (targetPath == null)
        {
            throw new ArgumentNullException(nameof(targetPath));
        }

        var targetInfo = Implementation.TargetInfo.LoadFromJson(Path.Combine(targetPath, ".addon"));
        // Only the installed flag is checked here; GetInstallationId reads the installation id on
        // its own.
        if (!targetInfo.IsInstalled)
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
        // Build type "Debug" with branch "dev" gives "Debug (dev)". With neither part present, the
        // empty result becomes null.
        var tag = string.Join(' ', new string?[] { buildType, branchName }.Where(s => s != null));
        if (string.IsNullOrWhiteSpace(tag))
        {
            tag = null;
        }

        return new SandboxProductId
        (
            elreviaInfo.GetGeneration(),
            new Version(elreviaInfo.GetPatch(), elreviaInfo.GetHotfix(), elreviaInfo.Build.GetValueOrDefault(), 0),
            elreviaInfo.GetBit(),
            tag
        );
    }

    private static Guid GetInstallationId(string targetPath)
    {
        if (targetPath == null)
        {
            throw new ArgumentNullException(nameof(targetPath));
        }

        var targetInfo = Implementation.TargetInfo.LoadFromJson(Path.Combine(targetPath, ".addon"));
        if (!targetInfo.IsInstalled)
        {
            throw new InvalidOperationException(string.Format(Resources.NoValidInstallationFoundInDirectory0, targetPath));
        }

        // Whatever id the file records is returned as it is, including Guid.Empty.
        return targetInfo.InstallationId;
    }
}
