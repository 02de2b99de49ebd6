/*
 * Checks that settings are stored in settings.json under the content root. Reads use a fresh
 * provider, so values must come from the file. An update is saved only when its callback returns
 * true. An unreadable file yields defaults and is left as it is.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELREVIA.Tests.Installer;

public sealed class SettingsProviderTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("settings").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// A new provider for each use keeps any in-memory state from carrying values between writing
    /// and reading.
    /// </summary>
    private JsonFileSettingsProvider NewProvider() =>
        new(new HostingEnvironment { ContentRootPath = _root }, NullLogger<JsonFileSettingsProvider>.Instance);

    [Fact]
    public void SettingsAreWrittenAndReadBack()
    {
        NewProvider().UpdateSettings(settings =>
        {
            settings.AddOnChannel = "Local";
            settings.Sandboxes.Add("/sandboxes");
            settings.Installations["ELREVIA 64 3.5.19.60-Default"] = new InstallationSettings { SetupChannel = "Local", UpdateMode = UpdateMode.Mode.Security };
            return true;
        });

        var settings = NewProvider().GetSettings();

        // SetupChannel was never set and reads as the default "Releases".
        Assert.Equal(("Local", "Releases"), (settings.AddOnChannel, settings.SetupChannel));
        Assert.Equal(["/sandboxes"], settings.Sandboxes);
        Assert.Equal(UpdateMode.Mode.Security, settings.Installations["ELREVIA 64 3.5.19.60-Default"].UpdateMode);
    }

    [Fact]
    public void AnUpdateThatChangesNothingIsNotSaved()
    {
        // The callback returns false, so nothing is written and no file appears.
        NewProvider().UpdateSettings(settings => false);

        Assert.False(File.Exists(Path.Combine(_root, "settings.json")));
    }

    [Fact]
    public void UnreadableSettingsFallBackToDefaults()
    {
        File.WriteAllText(Path.Combine(_root, "settings.json"), "{ no json");

        var settings = NewProvider().GetSettings();

        Assert.Equal("Releases", settings.AddOnChannel);
        Assert.Empty(settings.Installations);

        // The defaults stand in for the file; an update does not write them over it.
        NewProvider().UpdateSettings(settings => true);
        Assert.Equal("{ no json", File.ReadAllText(Path.Combine(_root, "settings.json")));
    }
}
