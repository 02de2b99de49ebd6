/*
 * Writes installation configurations and installer plans to JSON files with
 * JsonInstallationImportExport and reads them back. The settings stub marks one package NoInstall,
 * and that package is absent after the round trip. Plan actions keep their concrete types through
 * a "Type" field. A truncated file is reported as SerializationException, and a missing file as
 * FileNotFoundException.
 */
using System.Runtime.Serialization;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Implementation;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;

namespace ELREVIA.Tests.Installer;

public sealed class ImportExportTests : IDisposable
{
    private static readonly Guid Blocked = new("6f1c1c3e-5b43-4a5e-9a8e-0d7e7a9c0b11");
    private readonly string _root = Directory.CreateTempSubdirectory("importexport").FullName;
    /// <summary>
    /// The settings stub marks Blocked as NoInstall, which the first test relies on.
    /// </summary>
    private readonly JsonInstallationImportExport _importExport = new(new FixedConfig());

    public void Dispose() => Directory.Delete(_root, true);

    private static PackageInfo Package(Guid id, string id2, string version, string name) =>
        new(new PackageKey { Id = id, Id2 = id2 }, new SemanticVersion(version), name);

    [Fact]
    public void InstallationConfigurationIsExportedAndImported()
    {
        var file = Path.Combine(_root, "installation.json");
        // The three constructor arguments are null; Parse works without them.
        var productId = new DefaultInstallationProvider(null, null, null).Parse("ELREVIA 64 3.5.19.60");
        var addOn = Package(Guid.NewGuid(), "Vendor.AddOn", "1.2.3.4", "Add-on");

        // Blocked is exported next to the add-on; Assert.Single below shows only the add-on
        // survives.
        _importExport.ExportInstallationConfiguration(productId, [addOn, Package(Blocked, null, "2.0.0.0", "Blocked")], file);
        var configuration = _importExport.ImportInstallationConfiguration(file);

        Assert.Equal("ELREVIA 64 3.5.19.60", configuration.Version);
        var package = Assert.Single(configuration.Packages);
        Assert.Equal((addOn.Key.Id, addOn.Key.Id2, "1.2.3.4", "Add-on"), (package.Key.Id, package.Key.Id2, package.Version.ToString(), package.Name));
        // Reading the same file as an add-on configuration also yields only the add-on.
        Assert.Single(_importExport.ImportAddOnConfiguration(file));
    }

    [Fact]
    public void InstallerPlanKeepsItsActionTypes()
    {
        var file = Path.Combine(_root, "plan.json");
        // One package to uninstall and an empty second list.
        var suite = new UninstallPackSuiteAction("/installation", [Package(Guid.NewGuid(), null, "1.0.0.0", "A")], []);

        _importExport.ExportInstallerPlan(new InstallerPlan("plan", suite, new InstallGatewayAction("/sandbox")), file);
        var plan = _importExport.ImportInstallerPlan(file);

        // The exact text, with a space after the colon, shows indented output and a type name
        // without the "Action" suffix.
        Assert.Contains("\"Type\": \"UninstallPackSuite\"", File.ReadAllText(file));
        // Collection checks order too: the suite first, then the gateway action.
        Assert.Collection(plan.Actions,
            a => Assert.Equal("/installation", Assert.IsType<UninstallPackSuiteAction>(a).DirPath),
            a => Assert.Equal(["/sandbox"], Assert.IsType<InstallGatewayAction>(a).SandboxDirectories));
    }

    [Fact]
    public void BrokenFilesAreReportedAsSerializationErrors()
    {
        var file = Path.Combine(_root, "broken.json");
        // The JSON stops after a property name, so the reader fails partway through.
        File.WriteAllText(file, "{ \"Version\": ");

        Assert.Throws<SerializationException>(() => _importExport.ImportInstallationConfiguration(file));
        Assert.Throws<FileNotFoundException>(() => _importExport.ImportInstallerPlan(Path.Combine(_root, "missing.json")));
    }

    /// <summary>
    /// A configuration that keeps one package from being installed.
    /// </summary>
    private sealed class FixedConfig : ISettingsProvider
    {
        /// <summary>
        /// Only Blocked carries NoInstall; every other package is unrestricted.
        /// </summary>
        public Config GetConfig() => new() { Packages = [new PackageConfig { Id = Blocked, NoInstall = true }] };
        public Settings GetSettings(ELREVIA.Installer.IInstallationInfo installationInfo = null) => new();
        public void UpdateSettings(Func<Settings, bool> update, ELREVIA.Installer.IInstallationInfo installationInfo = null) { }
        public void UpdateSandBoxSettings(ELREVIA.Installer.IInstallationInfo installationInfo, Func<InstallationSettings, bool> update) { }
        public void UpdateSandBoxSettings(string sandBoxRootDir, Func<InstallationSettings, bool> update) { }
        public void InvalidateCache() { }
    }
}
