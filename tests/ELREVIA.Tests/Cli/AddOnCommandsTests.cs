/*
 * Exercises the add-on commands end to end by calling the program in-process through
 * Machine.RunAsync against a local repository whose packages the constructor builds. xUnit creates
 * a new instance per test, so each test gets a fresh Machine and checks the exit code, text on
 * standard output or error, and the installed packages read back from the installation's PackageDB
 * through Machine.AddOns. InstallationWithAsync prepares installations by running --installAddOn
 * once per package before the command under test. The shared collection keeps these tests from
 * running in parallel with others in it, which matters because RunAsync swaps process-wide
 * environment variables and console writers.
 */
using System.Text.Json.Nodes;

namespace ELREVIA.Tests.Cli;

/// <summary>
/// The add-on commands, run through Program.Main on installations the setup stand-in made; the package manager is
/// the stand-in in the installation's Common folder. Packages: Base 1.0 and 1.1, Addon 2.0 (needs Base from 1.1),
/// Tools 3.0.
/// </summary>
[Collection(nameof(CliProgram))]
public sealed class AddOnCommandsTests : IDisposable
{
    /// <summary>
    /// Same GUIDs as Package.Base, Package.Addon and Package.Tools Id; they are constants because
    /// InlineData attribute arguments must be constant.
    /// </summary>
    private const string Base = "aaaaaaaa-0000-0000-0000-000000000001";
    private const string Addon = "aaaaaaaa-0000-0000-0000-000000000002";
    private const string Tools = "aaaaaaaa-0000-0000-0000-000000000003";
    private readonly Machine _machine = new();

    public AddOnCommandsTests()
    {
        _machine.AddPackage(Package.Base, "1.0.0.0");
        _machine.AddPackage(Package.Base, "1.1.0.0");
        _machine.AddPackage(Package.Addon, "2.0.0.0", $"<Reference><Id>{Base}</Id><Id2>Demo.Base</Id2><MinimumVersion>1.1.0.0</MinimumVersion></Reference>");
        _machine.AddPackage(Package.Tools, "3.0.0.0");
    }

    public void Dispose() => _machine.Dispose();

    /// <summary>
    /// Each argument is "&lt;id&gt; &lt;version&gt;", split on the space; a string without a space
    /// throws IndexOutOfRangeException. Packages are installed one by one in the given order,
    /// without --installReferences, and a failure stops the test with the program's error text as
    /// message.
    /// </summary>
    private async Task<string> InstallationWithAsync(params string[] ids)
    {
        var location = await _machine.CreateInstallationAsync();
        foreach (var id in ids)
        {
            var (code, _, error) = await _machine.RunAsync("--installAddOn", "--location", location, "--id", id.Split(' ')[0], "--version", id.Split(' ')[1]);
            Assert.True(code == 0, error);
        }
        return location;
    }

    /// <summary>
    /// Without --complete every matching version is listed: Base 1.0 and 1.1 by id plus Tools 3.0
    /// by Id2 gives 3. With --complete the first result, for the criterion on Base's plug-in GUID,
    /// is the newest Base (1.1), and the unmatched Id2 yields an entry with no Key.
    /// </summary>
    [Fact]
    public async Task DiscoverAddOnsListsThePackagesOfTheChannel()
    {
        var (code, output, _) = await _machine.RunAsync("--discoverAddOns", "--searchCriteria", $$"""[{"id":"{{Base}}"},{"id":"Demo.Tools"}]""");
        Assert.Equal(0, code);
        Assert.Equal(3, Machine.Json(output).Count);

        (_, output, _) = await _machine.RunAsync("--discoverAddOns", "--complete", "--searchCriteria",
            """[{"plugIns":"[{\"Guid\":\"bbbbbbbb-0000-0000-0000-000000000001\"}]"},{"id":"Demo.None"}]""");
        var found = Machine.Json(output);
        Assert.Equal((1, 1), ((int)found[0]!["Version"]!["Major"]!, (int)found[0]!["Version"]!["Minor"]!));
        Assert.Null(found[1]!["Key"]);

        (code, _, var error) = await _machine.RunAsync("--discoverAddOns", "--channel", "Other", "--searchCriteria", "[]");
        Assert.NotEqual(0, code);
        Assert.Contains("Channel 'Other' is not known", error);
    }

    /// <summary>
    /// With no --version the newest Addon (2.0) is taken, and --installReferences adds Base at 1.1,
    /// the only version meeting the reference. The plug-in file lands under PlugIns/&lt;plug-in
    /// GUID&gt;/&lt;version&gt; as in the package, and FileStorage holds one .package file per
    /// installed package.
    /// </summary>
    [Fact]
    public async Task InstallAddOnInstallsTheNewestVersionWithItsReferences()
    {
        var location = await _machine.CreateInstallationAsync();

        var (code, output, error) = await _machine.RunAsync("--installAddOn", "--location", location, "--id", Addon, "--installReferences");

        Assert.True(code == 0, error);
        Assert.Contains("Installing add-on", output);
        Assert.Equal(["Demo.Addon 2.0.0.0", "Demo.Base 1.1.0.0"], Machine.AddOns(location));
        Assert.True(File.Exists(Path.Combine(location, "PlugIns", Package.Addon.PlugIn.ToString(), "2.0.0.0", "Demo.Addon.plugin.dll")));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(location, "PackageDB", "FileStorage"), "*.package").Length);
    }

    /// <summary>
    /// Every case starts from Addon 2.0 and Base 1.1 and must fail with the message, compared
    /// case-insensitively, leaving both add-ons as they were: an id absent from the repository, a
    /// Tools version the repository lacks, an unknown channel, and a Base downgrade.
    /// </summary>
    [Theory]
    [InlineData("Failed to download", "--id", "aaaaaaaa-0000-0000-0000-0000000000ff")]
    [InlineData("Failed to download", "--id", Tools, "--version", "9.0.0.0")]
    [InlineData("Channel 'Other' is not known", "--id", Tools, "--channel", "Other")]
    // Addon 2.0 needs Base from 1.1.
    [InlineData("prevents the installation", "--id", Base, "--version", "1.0.0.0")]
    public async Task InstallAddOnRefusesWhatTheInstallationCannotTake(string message, params string[] args)
    {
        var location = await InstallationWithAsync($"{Addon} 2.0.0.0", $"{Base} 1.1.0.0");

        var (code, _, error) = await _machine.RunAsync(["--installAddOn", "--location", location, .. args]);

        Assert.NotEqual(0, code);
        Assert.Contains(message, error, StringComparison.OrdinalIgnoreCase);
        Assert.Equal(["Demo.Addon 2.0.0.0", "Demo.Base 1.1.0.0"], Machine.AddOns(location));
    }

    /// <summary>
    /// Tools 4.0 carries RequiredInstallerVersion inside its General element; it only has to be on
    /// disk before the command runs. Nothing may get installed.
    /// </summary>
    [Fact]
    public async Task InstallAddOnRefusesAPackageForANewerPackageManager()
    {
        _machine.AddPackage(Package.Tools, "4.0.0.0", general: "<RequiredInstallerVersion>9999.0.0.0</RequiredInstallerVersion>");
        var location = await _machine.CreateInstallationAsync();

        var (code, _, error) = await _machine.RunAsync("--installAddOn", "--location", location, "--id", Tools, "--version", "4.0.0.0");

        Assert.NotEqual(0, code);
        Assert.Contains("Package Manager is outdated", error);
        Assert.Empty(Machine.AddOns(location));
    }

    /// <summary>
    /// The source file is taken straight from the repository's
    /// packages/&lt;id&gt;/&lt;id2&gt;/&lt;version&gt;.package layout. A file of plain text instead
    /// of a zip must fail and leave the installed Tools untouched.
    /// </summary>
    [Fact]
    public async Task InstallAddOnFromFileInstallsThePackageFile()
    {
        var location = await _machine.CreateInstallationAsync();
        var file = Path.Combine(_machine.Repository, "packages", Tools, "Demo.Tools", "3.0.0.0.package");

        var (code, _, error) = await _machine.RunAsync("--installAddOnFromFile", "--location", location, "--sourcefile", file);
        Assert.True(code == 0, error);
        Assert.Equal(["Demo.Tools 3.0.0.0"], Machine.AddOns(location));

        var broken = Path.Combine(_machine.Root, "broken.package");
        File.WriteAllText(broken, "no zip");
        (code, _, _) = await _machine.RunAsync("--installAddOnFromFile", "--location", location, "--sourcefile", broken);
        Assert.NotEqual(0, code);
        Assert.Equal(["Demo.Tools 3.0.0.0"], Machine.AddOns(location));
    }

    /// <summary>
    /// The copies in the folder are renamed, so the file names carry no package identity. Base 1.1
    /// is installed although it is not in the folder. The exported configuration then reproduces
    /// the same add-ons in a second installation of the same product folder, and --file together
    /// with --folder is refused.
    /// </summary>
    [Fact]
    public async Task InstallAddOnsInstallsAFolderOfPackagesOrAConfiguration()
    {
        var location = await _machine.CreateInstallationAsync();
        var folder = Directory.CreateDirectory(Path.Combine(_machine.Root, "folder")).FullName;
        File.Copy(Path.Combine(_machine.Repository, "packages", Addon, "Demo.Addon", "2.0.0.0.package"), Path.Combine(folder, "addon.package"));
        File.Copy(Path.Combine(_machine.Repository, "packages", Tools, "Demo.Tools", "3.0.0.0.package"), Path.Combine(folder, "tools.package"));

        var (code, output, error) = await _machine.RunAsync("--installAddOns", "--location", location, "--folder", folder, "--channel", "Releases");
        Assert.True(code == 0, error);
        Assert.Contains("2 of", output);
        Assert.Equal(["Demo.Addon 2.0.0.0", "Demo.Base 1.1.0.0", "Demo.Tools 3.0.0.0"], Machine.AddOns(location));

        var other = await _machine.CreateInstallationAsync("Other");
        var configuration = Path.Combine(_machine.Root, "configuration.json");
        Assert.Equal(0, (await _machine.RunAsync("--getAddOns", "--location", location, "--export", "--outputfile", configuration)).Code);
        (code, _, error) = await _machine.RunAsync("--installAddOns", "--location", other, "--file", configuration, "--channel", "Releases");
        Assert.True(code == 0, error);
        Assert.Equal(Machine.AddOns(location), Machine.AddOns(other));

        (code, _, error) = await _machine.RunAsync("--installAddOns", "--location", other, "--file", configuration, "--folder", folder, "--channel", "Releases");
        Assert.NotEqual(0, code);
        Assert.Contains("--file", error);
    }

    /// <summary>
    /// Uninstalling Tools must keep Base 1.0 and remove Tools' whole plug-in folder; a second
    /// uninstall of the same id fails.
    /// </summary>
    [Fact]
    public async Task UninstallAddOnRemovesThePackageAndItsFiles()
    {
        var location = await InstallationWithAsync($"{Tools} 3.0.0.0", $"{Base} 1.0.0.0");

        var (code, _, error) = await _machine.RunAsync("--uninstallAddOn", "--location", location, "--id", Tools);
        Assert.True(code == 0, error);
        Assert.Equal(["Demo.Base 1.0.0.0"], Machine.AddOns(location));
        Assert.False(Directory.Exists(Path.Combine(location, "PlugIns", Package.Tools.PlugIn.ToString())));

        (code, _, error) = await _machine.RunAsync("--uninstallAddOn", "--location", location, "--id", Tools);
        Assert.NotEqual(0, code);
        Assert.Contains("not installed", error);
    }

    /// <summary>
    /// The Name checked is the "&lt;Id2&gt; add-on" text AddPackage writes into the manifest. With
    /// --export the output is one object, not an array, holding the installation's version
    /// (CreateInstallationAsync's default) and both packages.
    /// </summary>
    [Fact]
    public async Task GetAddOnsAndGetAddOnReadTheInstalledPackages()
    {
        var location = await InstallationWithAsync($"{Base} 1.1.0.0", $"{Addon} 2.0.0.0");

        var (code, output, _) = await _machine.RunAsync("--getAddOns", "--location", location);
        Assert.Equal(0, code);
        var addon = Machine.Json(output).Single(a => (string?)a!["Package"]!["Key"]!["Id2"] == "Demo.Addon")!;
        Assert.Equal("Demo.Addon add-on", (string?)addon["Name"]);
        Assert.Equal("Demo.Base", (string?)Assert.Single(addon["References"]!.AsArray())!["Key"]!["Id2"]);

        (_, output, _) = await _machine.RunAsync("--getAddOns", "--location", location, "--export");
        Assert.Equal("ELREVIA 64 2024.1 Build 100", (string?)JsonNode.Parse(output)!["Version"]);
        Assert.Equal(2, JsonNode.Parse(output)!["Packages"]!.AsArray().Count);

        (code, output, _) = await _machine.RunAsync("--getAddOn", "--location", location, "--id", Base);
        Assert.Equal(0, code);
        Assert.Equal(1, (int)JsonNode.Parse(output)!["Package"]!["Version"]!["Minor"]!);

        (code, _, var error) = await _machine.RunAsync("--getAddOn", "--location", location, "--id", Tools);
        Assert.NotEqual(0, code);
        Assert.Contains("not installed", error);
    }

    /// <summary>
    /// Base 1.0 has 1.1 in the channel while Tools 3.0 is already the newest, so exactly one
    /// update, Base 1.1, is expected.
    /// </summary>
    [Fact]
    public async Task DiscoverAddOnUpdatesListsNewerVersionsOfTheChannel()
    {
        var location = await InstallationWithAsync($"{Base} 1.0.0.0", $"{Tools} 3.0.0.0");

        var (code, output, _) = await _machine.RunAsync("--discoverAddOnUpdates", "--location", location, "--force");

        Assert.Equal(0, code);
        var update = Assert.Single(Machine.Json(output))!;
        Assert.Equal(("Demo.Base", 1), ((string?)update["Key"]!["Id2"], (int)update["Version"]!["Minor"]!));
    }

    /// <summary>
    /// The first download takes the packages installed at the location (Tools 3.0), the second an
    /// explicit list (Base 1.0); both land in one folder as &lt;id&gt;_&lt;version&gt;.package.
    /// With neither a location nor --packageIds the command fails.
    /// </summary>
    [Fact]
    public async Task DownloadAddOnFetchesTheInstallationsPackagesOrTheGivenOnes()
    {
        var location = await InstallationWithAsync($"{Tools} 3.0.0.0");
        var target = Path.Combine(_machine.Root, "downloads");

        var (code, _, _) = await _machine.RunAsync("--downloadAddOn", "--location", location, "--targetDirectory", target);
        Assert.Equal(0, code);
        (code, _, _) = await _machine.RunAsync("--downloadAddOn", "--targetDirectory", target, "--packageIds", $$"""[{"Guid":"{{Base}}","Version":"1.0.0.0"}]""");
        Assert.Equal(0, code);
        Assert.Equal([$"{Base}_1.0.0.0.package", $"{Tools}_3.0.0.0.package"], Directory.GetFiles(target).Select(Path.GetFileName).Order());

        (code, _, var error) = await _machine.RunAsync("--downloadAddOn", "--targetDirectory", target);
        Assert.NotEqual(0, code);
        Assert.Contains("--packageIds", error);
    }

    /// <summary>
    /// Only Addon's type is asked for; --installReferences adds Base 1.1, in an installation named
    /// Typed under &lt;root&gt;/suitable.
    /// </summary>
    [Fact]
    public async Task CreateSuitableInstallationInstallsThePackagesOfTheTypes()
    {
        var (code, _, error) = await _machine.RunAsync("--createSuitableInstallation", "--product", "ELREVIA", "--installReferences",
            "--types", $$"""[{"Guid":"{{Package.Addon.Type}}"}]""", "--destinationFolder", Path.Combine(_machine.Root, "suitable"), "--installationName", "Typed");

        Assert.True(code == 0, error);
        Assert.Equal(["Demo.Addon 2.0.0.0", "Demo.Base 1.1.0.0"], Machine.AddOns(_machine.AdditionalFolder("Typed", "suitable")));
    }

    [Fact]
    public async Task CreateFixedInstallationInstallsTheGivenPackagesOrThoseOfThePlugIns()
    {
        var (code, _, error) = await _machine.RunAsync("--createFixedInstallation", "--version", "ELREVIA 64 2023.1 Build 50",
            "--destinationFolder", Path.Combine(_machine.Root, "fixed"), "--installationName", "Packages",
            "--packages", $$"""[{"Key":{"Id":"{{Tools}}","Id2":"Demo.Tools"},"Version":"3.0.0.0","Name":"Tools"}]""");
        Assert.True(code == 0, error);
        Assert.Equal(["Demo.Tools 3.0.0.0"], Machine.AddOns(_machine.AdditionalFolder("Packages", "fixed")));

        (code, _, error) = await _machine.RunAsync("--createFixedInstallation", "--version", "ELREVIA 64 2023.1 Build 50",
            "--destinationFolder", Path.Combine(_machine.Root, "fixed"), "--installationName", "PlugIns",
            "--plugins", $$"""[{"Guid":"{{Package.Base.PlugIn}}","Version":"1.0.0.0"}]""");
        Assert.True(code == 0, error);
        Assert.Equal(["Demo.Base 1.1.0.0"], Machine.AddOns(_machine.AdditionalFolder("PlugIns", "fixed")));
    }

    /// <summary>
    /// withBase is a 2024.1 installation with Base 1.1; withTools is a 2023.1 installation in the
    /// older folder with the newest Tools. A type search finds only withTools; a plug-in search at
    /// Base's installed 1.1 finds withBase, and at 1.2, above what is installed, finds nothing.
    /// </summary>
    [Fact]
    public async Task SearchInstallationFindsTheInstallationsWithTheTypesOrPlugIns()
    {
        var withBase = await InstallationWithAsync($"{Base} 1.1.0.0");
        var withTools = await _machine.CreateInstallationAsync("Tools", "2023.1 Build 50", "older");
        Assert.Equal(0, (await _machine.RunAsync("--installAddOn", "--location", withTools, "--id", Tools)).Code);

        var (code, output, _) = await _machine.RunAsync("--searchInstallation", "--types", $$"""[{"Guid":"{{Package.Tools.Type}}"}]""");
        Assert.Equal(0, code);
        Assert.Equal(withTools, (string?)Assert.Single(Machine.Json(output))!["Location"]);

        (_, output, _) = await _machine.RunAsync("--searchInstallation", "--plugins", $$"""[{"Guid":"{{Package.Base.PlugIn}}","Version":"1.1.0.0"}]""");
        Assert.Equal(withBase, (string?)Assert.Single(Machine.Json(output))!["Location"]);

        (_, output, _) = await _machine.RunAsync("--searchInstallation", "--plugins", $$"""[{"Guid":"{{Package.Base.PlugIn}}","Version":"1.2.0.0"}]""");
        Assert.Empty(Machine.Json(output));
    }
}
