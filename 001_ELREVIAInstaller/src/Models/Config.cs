/*
 * Provides the installer configuration as deserialized from JSON: per-package settings plus
 * sandbox package infos. Packages can be looked up by a Guid id or by a string Id2. Both lookup
 * dictionaries are built lazily from Packages on the first lookup, so Packages must be fully
 * assigned before any lookup, and later reassignment is not seen. The extension methods turn a
 * lookup into a yes/no answer for one flag.
 */
using System.Text.Json.Serialization;

namespace ELREVIA.Installer.Models
{
    public sealed class Config
    {
        private readonly Lazy<Dictionary<Guid, PackageConfig>> _packagesById;
        private readonly Lazy<Dictionary<string, PackageConfig>> _packagesById2;

        [JsonPropertyName("Packages")]
        public PackageConfig[] Packages { get; set; }

        [JsonPropertyName("SandboxPackageInfos")]
        public SandboxPackageInfo[] SandboxPackageInfos { get; set; }
        public Config()
        {
            Packages = Array.Empty<PackageConfig>();
            SandboxPackageInfos = Array.Empty<SandboxPackageInfo>();
            // Empty Guids are skipped, and GroupBy with First keeps the first of any duplicate
            // ids, so ToDictionary cannot throw on repeated ids.
            _packagesById = new Lazy<Dictionary<Guid, PackageConfig>>(() => Packages.Where(p => p.Id != Guid.Empty).GroupBy(p => p.Id).Select(g => g.First()).ToDictionary(p => p.Id));
            _packagesById2 = new Lazy<Dictionary<string, PackageConfig>>(() => Packages.Where(p => !string.IsNullOrWhiteSpace(p.Id2)).GroupBy(p => p.Id2).Select(g => g.First()).ToDictionary(p => p.Id2));
        }

        internal bool TryGetPackageConfig(Guid? id, string id2, out PackageConfig result)
        {
            // A non-empty Guid takes precedence: when one is given, id2 is never consulted, even
            // if the Guid lookup misses.
            if (id.HasValue && id != Guid.Empty)
                return _packagesById.Value.TryGetValue(id.Value, out result);

            if (!string.IsNullOrWhiteSpace(id2))
                return _packagesById2.Value.TryGetValue(id2, out result);

            result = null;
            return false;
        }
    }

    public static class ConfigExtensions
    {
        /// <summary>
        /// Each helper returns false for a null config, for an unknown package, or when the flag is
        /// false.
        /// </summary>
        public static bool HideInUI(this Config config, Guid? id, string id2 = null)
        {
            return config != null && config.TryGetPackageConfig(id, id2, out PackageConfig pc) && pc.HideInUI;
        }

        public static bool NoInstall(this Config config, Guid? id, string id2 = null)
        {
            return config != null && config.TryGetPackageConfig(id, id2, out PackageConfig pc) && pc.NoInstall;
        }

        public static bool IsPrerequisite(this Config config, Guid? id, string id2 = null)
        {
            return config != null && config.TryGetPackageConfig(id, id2, out PackageConfig pc) && pc.IsPrerequisite;
        }
    }
}
