using System.Text.Json.Nodes;

namespace ELREVIA.Tests.Cli;

/// <summary>
/// The setup and installation commands, run through Program.Main on a machine whose setups are the stand-in.
/// </summary>
[Collection(nameof(CliProgram))]
public sealed class InstallationCommandsTests : IDisposable
{
    private readonly Machine _machine = new();

    public void Dispose() => _machine.Dispose();

    /// <summary>
    /// Without --complete all three setups match the product. With --complete generation 2024
    /// yields build 200 over build 100, and the unknown product yields an entry with no Product
    /// key. With no criteria the error points to --searchCriteriaFile.
    /// </summary>
    [Fact]
    public async Task DiscoverSetupsListsEveryMatchOrTheNewestPerCriterion()
    {
        var (code, output, _) = await _machine.RunAsync("--discoverSetups", "--searchCriteria", """[{"product":"ELREVIA"}]""");
        Assert.Equal(0, code);
        Assert.Equal(3, Machine.Json(output).Count);

        (code, output, _) = await _machine.RunAsync("--discoverSetups", "--complete", "--searchCriteria",
            """[{"product":"ELREVIA","generation":"2024"},{"product":"Other"}]""");
        Assert.Equal(0, code);
        var found = Machine.Json(output);
        Assert.Equal(200, (int)found[0]!["Version"]!["Build"]!);
        Assert.Null(found[1]!["Key"]!["Product"]);

        (code, _, var error) = await _machine.RunAsync("--discoverSetups");
        Assert.NotEqual(0, code);
        Assert.Contains("--searchCriteriaFile", error);
    }

    /// <summary>
    /// A product id of an existing setup answers true, generation 2022 has no setup and answers
    /// false, and an unknown product name is an error rather than false.
    /// </summary>
    [Fact]
    public async Task CanCreateInstallationAnswersForSetupsOfTheChannel()
    {
        var (code, output, _) = await _machine.RunAsync("--canCreateInstallation", "--productId", "ELREVIA 64 2024.2 Build 200");
        Assert.Equal((0, "true"), (code, output.Trim()));

        (code, output, _) = await _machine.RunAsync("--canCreateInstallation", "--product", "ELREVIA", "--generation", "2022", "--bit", "64",
            "--patch", "1", "--hotfix", "0", "--build", "1");
        Assert.Equal("false", output.Trim());

        (code, _, var error) = await _machine.RunAsync("--canCreateInstallation", "--product", "Other", "--generation", "2024", "--bit", "64",
            "--patch", "1", "--hotfix", "0", "--build", "100");
        Assert.NotEqual(0, code);
        Assert.Contains("could not be parsed", error);
    }

    /// <summary>
    /// The first installation runs the setup: one Uninstall entry whose InstallLocation is the
    /// product folder, the executable under Common, a PackageDB, and a settings entry keyed
    /// "&lt;version&gt;-&lt;name&gt;". A second installation of the same version only adds an
    /// additional folder, so the Uninstall entries stay at one.
    /// </summary>
    [Fact]
    public async Task CreateInstallationRunsTheSetupAndASecondOneAddsAFolder()
    {
        var main = await _machine.CreateInstallationAsync();

        var entry = Assert.Single(_machine.UninstallEntries());
        Assert.Equal("ELREVIA 64 2024.1 Build 100", (string?)entry["DisplayName"]);
        Assert.Equal(Path.Combine(_machine.Root, "product"), (string?)entry["InstallLocation"]);
        Assert.True(File.Exists(Path.Combine(_machine.Root, "product", "ELREVIA", "Common", "ELREVIA.exe")));
        Assert.True(File.Exists(Path.Combine(main, "PackageDB", "PackageDB")));
        Assert.Equal("Releases", (string?)_machine.Settings["Installations"]!["ELREVIA 64 2024.1 Build 100-Main"]!["SetupChannel"]);

        var (code, output, _) = await _machine.RunAsync("--createInstallation", "--productId", "ELREVIA 64 2024.1 Build 100", "--installationName", "Second");
        Assert.Equal(0, code);
        Assert.Contains("Target directory created", output);
        Assert.True(Directory.Exists(_machine.AdditionalFolder("Second")));
        Assert.Single(_machine.UninstallEntries());
    }

    /// <summary>
    /// Each case must fail before anything is installed: an unknown channel, a product id that does
    /// not parse, a product id combined with a part option, and --product without the other parts,
    /// whose error lists the needed options.
    /// </summary>
    [Theory]
    [InlineData("Channel 'Other' is not known", "--productId", "ELREVIA 64 2024.1 Build 100", "--channel", "Other")]
    [InlineData("--productId", "--productId", "Other 64 2024.1")]
    [InlineData("--productId", "--productId", "ELREVIA 64 2024.1 Build 100", "--bit", "64")]
    [InlineData("--product, --generation", "--product", "ELREVIA")]
    public async Task CreateInstallationRefusesWhatItCannotInstall(string message, params string[] args)
    {
        var (code, _, error) = await _machine.RunAsync(["--createInstallation", .. args]);

        Assert.NotEqual(0, code);
        Assert.Contains(message, error);
        Assert.Empty(_machine.UninstallEntries());
    }

    /// <summary>
    /// 2023.1 Build 50 is the only 2023 setup. Its settings entry gets an empty AddOnChannel, and
    /// the started product receives the additional folder as an argument; leaving out --packages is
    /// refused.
    /// </summary>
    [Fact]
    public async Task CreateFixedInstallationInstallsTheNewestBuildOfTheVersionWithoutChannelsAndStartsIt()
    {
        var (code, _, error) = await _machine.RunAsync("--createFixedInstallation", "--version", "ELREVIA 64 2023.1 Build 50",
            "--destinationFolder", Path.Combine(_machine.Root, "fixed"), "--installationName", "Fixed", "--packages", "[]");

        Assert.True(code == 0, error);
        Assert.Equal("ELREVIA 64 2023.1 Build 50", (string?)Assert.Single(_machine.UninstallEntries())["DisplayName"]);
        Assert.Equal("", (string?)_machine.Settings["Installations"]!["ELREVIA 64 2023.1 Build 50-Fixed"]!["AddOnChannel"]);
        Assert.Contains("--additionalfolder=" + _machine.AdditionalFolder("Fixed", "fixed"),
            await Machine.LastStartAsync(Path.Combine(_machine.Root, "fixed", "ELREVIA")));

        (code, _, error) = await _machine.RunAsync("--createFixedInstallation", "--version", "ELREVIA 64 2023.1 Build 50");
        Assert.NotEqual(0, code);
        Assert.Contains("--packages", error);
    }

    /// <summary>
    /// With an empty type list the newest setup, 2024.2 Build 200, is installed, FileStorage stays
    /// empty, and the product is started with that version as its profile.
    /// </summary>
    [Fact]
    public async Task CreateSuitableInstallationWithoutTypesInstallsTheNewestSetupAndStartsIt()
    {
        var (code, _, error) = await _machine.RunAsync("--createSuitableInstallation", "--types", "[]", "--product", "ELREVIA",
            "--destinationFolder", Path.Combine(_machine.Root, "suitable"), "--installationName", "Suitable");

        Assert.True(code == 0, error);
        Assert.Equal("ELREVIA 64 2024.2 Build 200", (string?)Assert.Single(_machine.UninstallEntries())["DisplayName"]);
        Assert.Empty(Directory.GetFiles(Path.Combine(_machine.AdditionalFolder("Suitable", "suitable"), "PackageDB", "FileStorage")));
        Assert.Contains("--profile=ELREVIA 64 2024.2 Build 200", await Machine.LastStartAsync(Path.Combine(_machine.Root, "suitable", "ELREVIA")));
    }

    [Fact]
    public async Task CreateInstallationFromFileTakesTheProductFromTheFileName()
    {
        var setup = Machine.Copy(Machine.StandIn, Path.Combine(_machine.Root, "download", "ELREVIA 64 2024.2 Build 200.exe"));

        var (code, output, error) = await _machine.RunAsync("--createInstallationFromFile", "--sourcefile", setup,
            "--destinationFolder", Path.Combine(_machine.Root, "fromfile"));

        Assert.True(code == 0, error);
        Assert.Contains("created", output);
        Assert.True(Directory.Exists(Path.Combine(_machine.Root, "fromfile", "ELREVIA", "AdditionalFolders", "Default")));

        (code, _, error) = await _machine.RunAsync("--createInstallationFromFile", "--sourcefile", Machine.StandIn);
        Assert.NotEqual(0, code);
        Assert.Contains("standin.py", error);
    }

    /// <summary>
    /// Two installations in different product folders; both lists are sorted before comparing, so
    /// the listing order does not matter. A location without an installation is reported as not
    /// found.
    /// </summary>
    [Fact]
    public async Task GetInstallationsListsEachFolderAndGetInstallationOne()
    {
        var main = await _machine.CreateInstallationAsync();
        var other = await _machine.CreateInstallationAsync("Other", "2023.1 Build 50", "older");

        var (code, output, _) = await _machine.RunAsync("--getInstallations");
        Assert.Equal(0, code);
        Assert.Equal(new[] { main, other }.Order(), Machine.Json(output).Select(i => (string)i!["Location"]!).Order());

        (code, output, _) = await _machine.RunAsync("--getInstallation", "--location", other);
        Assert.Equal(0, code);
        Assert.Equal(("Other", "ELREVIA 64 2023.1 Build 50"), ((string)JsonNode.Parse(output)!["Name"]!, (string)JsonNode.Parse(output)!["Version"]!));

        (code, _, var error) = await _machine.RunAsync("--getInstallation", "--location", Path.Combine(_machine.Root, "nothing"));
        Assert.NotEqual(0, code);
        Assert.Contains("No installation found", error);
    }

    /// <summary>
    /// An empty plug-in list matches the one profile, Main's, whose profile name is its version
    /// string. An unknown plug-in GUID matches none, and --plugins with --types is refused.
    /// </summary>
    [Fact]
    public async Task SearchInstallationListsEachProfileThatHasThePlugIns()
    {
        var main = await _machine.CreateInstallationAsync();

        var (code, output, _) = await _machine.RunAsync("--searchInstallation", "--plugins", "[]");
        Assert.Equal(0, code);
        var found = Assert.Single(Machine.Json(output));
        Assert.Equal((main, "ELREVIA 64 2024.1 Build 100"), ((string)found!["Location"]!, (string)found["Profile"]!));

        (code, output, _) = await _machine.RunAsync("--searchInstallation", "--plugins", """[{"Guid":"5f1a6a52-8a4e-4a6e-9a8e-1d2c3b4a5f60"}]""");
        Assert.Empty(Machine.Json(output));

        (code, _, var error) = await _machine.RunAsync("--searchInstallation", "--plugins", "[]", "--types", "[]");
        Assert.NotEqual(0, code);
        Assert.Contains("--types", error);
    }

    /// <summary>
    /// The start arguments begin with a space, and the last argument the product received is
    /// expected without it; the working directory must be the Common folder.
    /// </summary>
    [Fact]
    public async Task StartInstallationStartsTheProductInItsFolder()
    {
        var main = await _machine.CreateInstallationAsync();

        var (code, _, _) = await _machine.RunAsync("--startInstallation", "--location", main, "--startArgs", " --project=/p.project");

        Assert.Equal(0, code);
        var start = JsonNode.Parse(await Machine.LastStartAsync(Path.Combine(_machine.Root, "product", "ELREVIA")))!;
        Assert.Equal(Path.Combine(_machine.Root, "product", "ELREVIA", "Common"), (string?)start["cwd"]);
        Assert.Equal("--project=/p.project", (string?)start["args"]!.AsArray()[^1]);
    }

    /// <summary>
    /// The 2024.1 installation has 2024.2 Build 200 as its one update; the 2023.1 installation gets
    /// none, since the repository has no newer 2023 setup and 2024 setups are not offered to it.
    /// </summary>
    [Fact]
    public async Task DiscoverSetupUpdatesFindsTheNewerVersionOfTheGeneration()
    {
        var main = await _machine.CreateInstallationAsync();
        var older = await _machine.CreateInstallationAsync("Older", "2023.1 Build 50", "older");

        var (code, output, _) = await _machine.RunAsync("--discoverSetupUpdates", "--location", main);
        Assert.Equal(0, code);
        Assert.Equal(200, (int)Assert.Single(Machine.Json(output))!["Version"]!["Build"]!);

        (_, output, _) = await _machine.RunAsync("--discoverSetupUpdates", "--location", older);
        Assert.Empty(Machine.Json(output));
    }

    /// <summary>
    /// Removing a non-last installation deletes only its folder; removing the last one uninstalls
    /// the product, deleting the product folder and its Uninstall entry. A third call on the
    /// removed location fails.
    /// </summary>
    [Fact]
    public async Task RemoveInstallationRemovesAFolderAndTheLastOneTheProduct()
    {
        var main = await _machine.CreateInstallationAsync();
        var second = await _machine.CreateInstallationAsync("Second");

        Assert.Equal(0, (await _machine.RunAsync("--removeInstallation", "--location", second)).Code);
        Assert.False(Directory.Exists(second));
        Assert.Single(_machine.UninstallEntries());

        Assert.Equal(0, (await _machine.RunAsync("--removeInstallation", "--location", main)).Code);
        Assert.False(Directory.Exists(Path.Combine(_machine.Root, "product")));
        Assert.Empty(_machine.UninstallEntries());

        var (code, _, error) = await _machine.RunAsync("--removeInstallation", "--location", main);
        Assert.NotEqual(0, code);
        Assert.Contains("No installation found", error);
    }

    /// <summary>
    /// Three installations over two product folders: Main and Second share product, Older is in
    /// older. All Uninstall entries and both folders must be gone.
    /// </summary>
    [Fact]
    public async Task RemoveAllInstallationsUninstallsEveryProduct()
    {
        await _machine.CreateInstallationAsync();
        await _machine.CreateInstallationAsync("Second");
        await _machine.CreateInstallationAsync("Older", "2023.1 Build 50", "older");

        var (code, output, _) = await _machine.RunAsync("--removeAllInstallations");

        Assert.Equal(0, code);
        Assert.Contains("(3/3)", output);
        Assert.Empty(_machine.UninstallEntries());
        Assert.DoesNotContain(Directory.GetDirectories(_machine.Root), d => d.EndsWith("product") || d.EndsWith("older"));
    }

    [Fact]
    public async Task SelfUpdateDownloadsAndStartsTheNewerInstallerSetup()
    {
        _machine.AddSetup("Lanrovel PLC Designer Installer/32/5.0.0/2.1.300");
        var (code, output, _) = await _machine.RunAsync("--selfUpdate");
        Assert.Equal(-1, code);
        Assert.Contains("No updates found", output);

        // The installed installer, as its own setup registers it.
        var installed = Machine.Copy(Machine.StandIn, Path.Combine(_machine.Root, "Lanrovel PLC Designer Installer 5.0.0.10 Build 100.exe"));
        // The registry variable is set on this process's start info, since RunAsync, which
        // normally sets it, is not used here.
        using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installed) { Environment = { ["ELREVIA_REGISTRY"] = _machine.Registry } }))
        {
            await process!.WaitForExitAsync();
        }

        (code, output, _) = await _machine.RunAsync("--selfUpdate");

        // 0 once the downloaded setup has been started.
        Assert.Equal(0, code);
        Assert.Contains("Downloading update", output);
        Assert.Contains("Updating", output);
    }

    /// <summary>
    /// The source shows up as a directory under Application in the event log folder that RunAsync
    /// passes through ELREVIA_EVENTLOG.
    /// </summary>
    [Fact]
    public async Task CreateEventLogSourceRegistersTheSource()
    {
        var (code, _, _) = await _machine.RunAsync("--createEventLogSource");

        Assert.Equal(0, code);
        Assert.Single(Directory.GetDirectories(Path.Combine(_machine.Root, "eventlog", "Application")));
    }
}
