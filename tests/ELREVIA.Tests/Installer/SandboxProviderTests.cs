/*
 * Creates one sandbox with an .addon file and an AdditionalFolders/Default folder below a parent
 * folder, registers that parent in the settings, and checks that the sandbox provider lists the
 * sandbox with its key and extra root. Once the sandbox path is added to the exclusions, the same
 * provider lists nothing.
 */
using ELREVIA.Installer;
using ELREVIA.Installer.Implementation;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELREVIA.Tests.Installer;

public sealed class SandboxProviderTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("sandboxes").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void SandboxesBelowARegisteredFolderAreListedUnlessExcluded()
    {
        var sandbox = Path.Combine(_root, "boxes", "one");
        Directory.CreateDirectory(Path.Combine(sandbox, "AdditionalFolders", "Default"));
        File.WriteAllText(Path.Combine(sandbox, ".addon"),
            """{"sdk":{"version":"3.5.19.62","build_type":null,"build":7,"platform":"x64","branch":null},"addons":[],"installationid":"1b2c3d4e-5f6a-4b7c-9d8e-0f1a2b3c4d5e"}""");
        var settings = new JsonFileSettingsProvider(new HostingEnvironment { ContentRootPath = _root }, NullLogger<JsonFileSettingsProvider>.Instance);
        // The parent "boxes" is registered, not the sandbox, so the provider finds sandboxes one
        // level below it.
        settings.UpdateSettings(s => { s.Sandboxes.Add(Path.Combine(_root, "boxes")); return true; });
        var provider = new SandboxInstallationProvider(settings, NullLogger<SandboxInstallationProvider>.Instance);

        var info = Assert.Single(provider.GetInstallations());
        Assert.Equal("ELREVIA 3.5 SP19 (64 Bit) Patch 6 Hotfix 2 Build 7-Default", info.Key());
        Assert.Equal(Path.Combine(sandbox, "AdditionalFolders", "Default"), info.AdditionalRootDirectory);

        // The exclusion takes effect without a new provider, so GetInstallations consults the
        // settings on each call.
        settings.UpdateSettings(s => { s.ExcludedSandboxes.Add(sandbox); return true; });
        Assert.Empty(provider.GetInstallations());
    }
}
