/*
 * Drives the sandbox commands through the Machine fixture: creating a sandbox from an installation
 * or a product id, removing it, adding it back and starting it. The constructor gives the fixture
 * two packages and an empty target folder. Each test calls _machine.RunAsync and then checks the
 * files written into the sandbox, the Sandboxes and ExcludedSandboxes lists in _machine.Settings,
 * and the locations that --getInstallations reports. Dispose hands cleanup to the fixture.
 */
using System.Text.Json.Nodes;

namespace ELREVIA.Tests.Cli;

/// <summary>
/// The sandbox commands, run through Program.Main on installations and repositories the tests make.
/// </summary>
[Collection(nameof(CliProgram))]
public sealed class SandboxCommandsTests : IDisposable
{
    /// <summary>
    /// These key ids are passed to --id (Base) and written into the configuration file (Tools).
    /// </summary>
    private const string Base = "aaaaaaaa-0000-0000-0000-000000000001";
    private const string Tools = "aaaaaaaa-0000-0000-0000-000000000003";
    private readonly Machine _machine = new();
    private readonly string _sandbox;

    public SandboxCommandsTests()
    {
        _machine.AddPackage(Package.Base, "1.0.0.0");
        _machine.AddPackage(Package.Tools, "3.0.0.0");
        // The target starts out empty. The refusal test relies on this: it adds a file or deletes
        // the folder to build its failing cases.
        _sandbox = Directory.CreateDirectory(Path.Combine(_machine.Root, "sandbox")).FullName;
    }

    public void Dispose() => _machine.Dispose();

    /// <summary>
    /// The tests treat this folder inside the sandbox, not the sandbox root, as the location that
    /// --getInstallations lists and that --getAddOns and --startInstallation take.
    /// </summary>
    private string SandboxFolder => Path.Combine(_sandbox, "AdditionalFolders", "Default");

    /// <summary>
    /// An installation configuration of the product version with Tools 3.0.
    /// </summary>
    private string Configuration(string version)
    {
        // Each call overwrites the same file, so only the latest configuration exists. The $$ raw
        // string keeps single braces as JSON and uses {{...}} for interpolation.
        var file = Path.Combine(_machine.Root, "configuration.json");
        File.WriteAllText(file, $$"""{"Version":"{{version}}","Packages":[{"Name":"Tools","Key":{"Id":"{{Tools}}","Id2":"Demo.Tools"},"Version":"3.0.0.0"}]}""");
        return file;
    }

    private async Task<List<string>> ListedAsync() =>
        JsonNode.Parse((await _machine.RunAsync("--getInstallations")).Out)!.AsArray().Select(i => (string)i!["Location"]!).ToList();

    [Fact]
    public async Task CreateSandboxFromInstallationCopiesItWithItsAddOnsAndRegistersIt()
    {
        var location = await _machine.CreateInstallationAsync();
        // Base is installed into the source first, so the test can check that the copy carries the
        // add-on over.
        Assert.Equal(0, (await _machine.RunAsync("--installAddOn", "--location", location, "--id", Base)).Code);

        var (code, _, error) = await _machine.RunAsync("--createSandboxFromInstallation", "--location", location, "--targetDirectory", _sandbox);

        Assert.True(code == 0, error);
        // The copy must hold a .addon file, its .settings must have IsFrozen set to true, and the
        // machine settings must list exactly this target under Sandboxes.
        Assert.True(File.Exists(Path.Combine(_sandbox, ".addon")));
        Assert.True((bool)JsonNode.Parse(File.ReadAllText(Path.Combine(_sandbox, ".settings")))!["IsFrozen"]!);
        Assert.Equal(_sandbox, (string?)Assert.Single(_machine.Settings["Sandboxes"]!.AsArray()));
        Assert.Contains(SandboxFolder, await ListedAsync());
        Assert.Equal(["Demo.Base 1.0.0.0"], Machine.AddOns(SandboxFolder));
        // The library repository is copied into the sandbox, and its location rewritten.
        Assert.True(File.Exists(Path.Combine(_sandbox, "Repositories", "System", "Standard.library")));
        Assert.Contains(Path.Combine(_sandbox, "Repositories", "System"), File.ReadAllText(Path.Combine(_sandbox, "Settings", "RepositoryLocations.ini")));

        var (_, output, _) = await _machine.RunAsync("--getAddOns", "--location", SandboxFolder);
        Assert.Equal("Demo.Base", (string?)Assert.Single(JsonNode.Parse(output)!.AsArray())!["Package"]!["Key"]!["Id2"]);
    }

    [Fact]
    public async Task CreateSandboxFromInstallationInstallsTheConfigurationsAddOns()
    {
        var location = await _machine.CreateInstallationAsync();

        var (code, _, error) = await _machine.RunAsync("--createSandboxFromInstallation", "--location", location, "--targetDirectory", _sandbox,
            "--installationConfiguration", Configuration("ELREVIA 64 2024.1 Build 100"), "--addOnChannel", "Releases");

        Assert.True(code == 0, error);
        // Tools 3.0 from the configuration lands only in the sandbox, while the source
        // installation still has no add-ons.
        Assert.Equal(["Demo.Tools 3.0.0.0"], Machine.AddOns(SandboxFolder));
        Assert.Empty(Machine.AddOns(location));
    }

    [Theory]
    [InlineData("not empty", true, "product")]
    [InlineData("does not exist", false, "product")]
    [InlineData("No installation found", false, "nothing")]
    public async Task CreateSandboxFromInstallationRefusesATargetItCannotFill(string message, bool filled, string folder)
    {
        await _machine.CreateInstallationAsync();
        if (filled)
        {
            File.WriteAllText(Path.Combine(_sandbox, "file.txt"), "x");
        }
        else
        {
            Directory.Delete(_sandbox);
        }
        // Case by case: a target holding file.txt with a real source, a target Root/missing that
        // does not exist, and a source Root/nothing with no installation (in that case _sandbox
        // has also been deleted). Each must fail and leave Sandboxes empty.
        var location = folder == "product" ? _machine.AdditionalFolder("Main") : Path.Combine(_machine.Root, folder);

        var (code, _, error) = await _machine.RunAsync("--createSandboxFromInstallation", "--location", location, "--targetDirectory",
            filled || folder != "product" ? _sandbox : Path.Combine(_machine.Root, "missing"));

        Assert.NotEqual(0, code);
        Assert.Contains(message, error);
        Assert.Empty(_machine.Settings["Sandboxes"]!.AsArray());
    }

    [Fact]
    public async Task CreateSandboxFromProductIdSetsUpTheProductTakesTheSandboxAndRemovesTheSetup()
    {
        // No --productId is given here, so the product comes from the configuration's Version,
        // 2023.1. The .addon sdk version then has to match it.
        var (code, _, error) = await _machine.RunAsync("--createSandboxFromProductId", "--targetDirectory", _sandbox,
            "--installationConfiguration", Configuration("ELREVIA 64 2023.1 Build 50"));

        Assert.True(code == 0, error);
        Assert.StartsWith("2023.", (string?)JsonNode.Parse(File.ReadAllText(Path.Combine(_sandbox, ".addon")))!["sdk"]!["version"]);
        Assert.Equal(["Demo.Tools 3.0.0.0"], Machine.AddOns(SandboxFolder));
        // The sandbox is the only listed installation because none was created beforehand.
        Assert.Equal([SandboxFolder], await ListedAsync());
        // The product is moved into the sandbox, so no uninstall entry and nothing under programs
        // may remain after setup.
        Assert.Empty(_machine.UninstallEntries());
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_machine.Root, "programs")));
    }

    [Theory]
    [InlineData("Could not parse the product id", "--productId", "Other 64 2024.1")]
    [InlineData("already installed", "--productId", "ELREVIA 64 2024.1 Build 100")]
    [InlineData("differs", "--productId", "ELREVIA 64 2023.1 Build 50", "--installationConfiguration")]
    public async Task CreateSandboxFromProductIdRefusesProductsItCannotTake(string message, params string[] args)
    {
        await _machine.CreateInstallationAsync();
        // The trailing switch gets a configuration for 2024.2 Build 200, which differs from the
        // 2023.1 product id beside it. The second case expects the installation created above to
        // count as the 2024.1 product. Each case must leave the target empty.
        if (args[^1] == "--installationConfiguration")
        {
            args = [.. args, Configuration("ELREVIA 64 2024.2 Build 200")];
        }

        var (code, _, error) = await _machine.RunAsync(["--createSandboxFromProductId", "--targetDirectory", _sandbox, .. args]);

        Assert.NotEqual(0, code);
        // Ignoring case lets "Could not parse the product id" match however the message
        // capitalizes it.
        Assert.Contains(message, error, StringComparison.OrdinalIgnoreCase);
        Assert.Empty(Directory.GetFileSystemEntries(_sandbox));
    }

    [Fact]
    public async Task RemoveSandboxUnregistersItAndAddSandboxRegistersItAgain()
    {
        var location = await _machine.CreateInstallationAsync();
        Assert.Equal(0, (await _machine.RunAsync("--createSandboxFromInstallation", "--location", location, "--targetDirectory", _sandbox)).Code);

        Assert.Equal(0, (await _machine.RunAsync("--removeSandbox", "--targetDirectory", _sandbox)).Code);
        Assert.DoesNotContain(SandboxFolder, await ListedAsync());
        // Removing only unregisters the sandbox; its files, such as .addon, stay on disk.
        Assert.True(File.Exists(Path.Combine(_sandbox, ".addon")));

        // A registered folder holds the sandboxes below it; removing one of them excludes it.
        Assert.Equal(0, (await _machine.RunAsync("--addSandbox", "--targetDirectory", _machine.Root)).Code);
        Assert.Contains(SandboxFolder, await ListedAsync());
        Assert.Equal(0, (await _machine.RunAsync("--removeSandbox", "--targetDirectory", _sandbox)).Code);
        Assert.DoesNotContain(SandboxFolder, await ListedAsync());
        // A sandbox covered by a registered parent folder is not dropped from a list. Instead it
        // is recorded in ExcludedSandboxes.
        Assert.Equal(_sandbox, (string?)Assert.Single(_machine.Settings["ExcludedSandboxes"]!.AsArray()));

        // Adding the excluded sandbox directly lists it again and clears its exclusion.
        Assert.Equal(0, (await _machine.RunAsync("--addSandbox", "--targetDirectory", _sandbox)).Code);
        Assert.Contains(SandboxFolder, await ListedAsync());
        Assert.Empty(_machine.Settings["ExcludedSandboxes"]!.AsArray());
    }

    [Fact]
    public async Task StartInstallationStartsTheSandboxsProduct()
    {
        var location = await _machine.CreateInstallationAsync();
        Assert.Equal(0, (await _machine.RunAsync("--createSandboxFromInstallation", "--location", location, "--targetDirectory", _sandbox)).Code);

        Assert.Equal(0, (await _machine.RunAsync("--startInstallation", "--location", SandboxFolder)).Code);

        // The recorded start is JSON holding the working directory and arguments. The product must
        // start in the sandbox's Common folder with the sandbox's default folder passed as
        // --additionalfolder.
        var start = JsonNode.Parse(await Machine.LastStartAsync(_sandbox))!;
        Assert.Equal(Path.Combine(_sandbox, "Common"), (string?)start["cwd"]);
        Assert.Contains("--additionalfolder=" + SandboxFolder, start["args"]!.AsArray().Select(a => (string?)a));
    }
}
