/*
 * Builds a fake installation folder holding a blacklist and checks which packages the installation
 * check accepts and what the availability check reports. A package below an entry's
 * VersionOlderThan is refused only if that entry sets PreventInstallation. On the 64-bit target an
 * unlisted package is refused unless it is marked as a dependency. Each refusal adds exactly one
 * message. The availability check fails when no package, or none at all, is available.
 */
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using ELREVIA.Installer;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services.PlugInCache;

namespace ELREVIA.Tests.Installer;

public sealed class CompatibilityChecksTests : IDisposable
{
    private const string Prevented = "1b0e5a4c-2d3f-4e5a-8b6c-7d8e9f0a1b2c";
    private const string Listed = "2c1f6b5d-3e4a-4f6b-9c7d-8e9fa0b1c2d3";
    private const string Other = "3d2a7c6e-4f5b-4a7c-8d8e-9fa0b1c2d3e4";
    private const string Compact = "4e3b8d7f-5a6c-4b8d-9e9f-a0b1c2d3e4f5";
    private readonly string _root = Directory.CreateTempSubdirectory("compat").FullName;

    public CompatibilityChecksTests()
    {
        // The blacklist lies beside the newest package manager of the installation.
        var pm = Directory.CreateDirectory(Path.Combine(_root, "PlugIns", "90d7f9d2-27c9-4789-8250-6c18262b4a0e", "3.5.21.0", "BlackList")).Parent!.FullName;
        File.WriteAllText(Path.Combine(pm, "PackageManagement.plugin.dll"), "");
        // The third entry has the same fields as the first but sits on one line, so parsing must
        // not depend on layout.
        File.WriteAllText(Path.Combine(pm, "BlackList", "BlackList.xml"), $"""
            <BlackList>
              <BlackListEntry>
                <PackageGuid>{Prevented}</PackageGuid>
                <VersionOlderThan>2.0.0.0</VersionOlderThan>
                <PreventInstallation>true</PreventInstallation>
              </BlackListEntry>
              <BlackListEntry>
                <PackageGuid>{Listed}</PackageGuid>
                <VersionOlderThan>2.0.0.0</VersionOlderThan>
              </BlackListEntry>
              <BlackListEntry><PackageGuid>{Compact}</PackageGuid><VersionOlderThan>2.0.0.0</VersionOlderThan><PreventInstallation>true</PreventInstallation></BlackListEntry>
            </BlackList>
            """);
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Rows: Prevented 1.5 is below 2.0 and prevented, so refused; Prevented 2.0 is not older than
    /// 2.0, so allowed; Listed 1.5 lacks PreventInstallation, so allowed; Compact behaves like
    /// Prevented; Other on 64 bit is refused unless it is a dependency.
    /// </summary>
    [Theory]
    [InlineData(Prevented, "1.5.0.0", 32, false, false)]
    [InlineData(Prevented, "2.0.0.0", 32, false, true)]
    [InlineData(Listed, "1.5.0.0", 32, false, true)]
    [InlineData(Compact, "1.5.0.0", 32, false, false)]
    [InlineData(Other, "1.0.0.0", 64, false, false)]
    [InlineData(Other, "1.0.0.0", 64, true, true)]
    public async Task BlacklistedAndNot64BitPackagesCannotBeInstalled(string id, string version, int bit, bool isDependency, bool expected)
    {
        var target = new Target(_root, bit);
        var package = new PackageInfo(new PackageKey { Id = new Guid(id) }, new SemanticVersion(version), "Package");
        package.Status.IsDependency = isDependency;
        var messages = new List<string>();

        // The two nulls and the stub cache stand in for collaborators these cases do not need.
        var result = await target.CheckPackageInstallation([package], messages, null, null, new NoPlugInCache());

        Assert.Equal(expected, result);
        // A refused package yields exactly one message; an accepted one none.
        Assert.Equal(expected ? 0 : 1, messages.Count);
    }

    /// <summary>
    /// Rows: two unavailable packages fail, one available package among unavailable ones passes,
    /// and an empty list fails.
    /// </summary>
    [Theory]
    [InlineData(false, PackageAvailability.NotAvailable, PackageAvailability.NotAvailable)]
    [InlineData(true, PackageAvailability.NotAvailable, PackageAvailability.Available)]
    [InlineData(false)]
    public void PackagesAreAvailableUnlessNoneIs(bool expected, params PackageAvailability[] availabilities)
    {
        // Select is lazy, so each enumeration builds fresh PackageInfo objects with new GUIDs.
        var packages = availabilities.Select(a => new PackageInfo(new PackageKey { Id = Guid.NewGuid() }, new SemanticVersion("1.0.0.0"), "P") { Status = { Availability = a } });

        Assert.Equal(expected, packages.CheckPackageAvailability(new List<string>()));
    }

    private sealed class NoPlugInCache : IPlugInCacheService
    {
        /// <summary>
        /// Returns a null cache and reports every creation as failed.
        /// </summary>
        public Task<TorlaRix.PlugInCache> GetPlugInCache(IInstallationInfo installationInfo) => Task.FromResult<TorlaRix.PlugInCache>(null!);
        public bool CreatePlugInCache(IInstallationInfo installationInfo, bool runAsAdmin) => false;
        public void Reset(IInstallationInfo installationInfo) { }
        public void ReleaseSemaphore() { }
        public Task<bool> CreatePlugInCacheWithPrivilegeEscalation(IInstallationInfo info) => Task.FromResult(false);
    }

    /// <summary>
    /// A plain installation in a folder.
    /// </summary>
    private sealed class Target(string location, int bit) : IInstallationInfo2
    {
        /// <summary>
        /// Generation 3.5.19 with the bit count chosen by each row; the fourth argument is null.
        /// </summary>
        public IProductId ProductId { get; } = new SandboxProductId(new Version(3, 5, 19), new Version(6, 0, 0, 0), bit, null);
        public Guid InstallationId => Guid.Empty;
        public string Name => null!;
        public string Location => location;
        public string RootDirectory => location;
        public string AdditionalRootDirectory => location;
        public string RelativeProfilesPath => "Profiles";
        public string RelativePluginsPath => "PlugIns";
        public string RelativeCommonPath => "Common";
        public string ExecutableFileName => "ELREVIA.exe";
        public string GatewayPLCDirectory => Path.Combine(location, "GatewayPLC");
        public string LicensesDirectory => Path.Combine(location, "Licenses");
        /// <summary>
        /// Returns the same object instead of a copy.
        /// </summary>
        public IInstallationInfo Duplicate(string name) => this;
        public string SelectProfile(IEnumerable<string> availableProfiles, string executableName, StartupContext context) => null!;
    }
}
