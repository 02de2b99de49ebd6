using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ELREVIA.Installer.Implementation
{
    /// <summary>
    /// The ".addon" file at the root of a target (sandbox or Apaddon target): the product it
    /// holds and, for sandboxes, an installation id.
    /// </summary>
    public sealed class TargetInfo
    {
        [JsonPropertyName("sdk")]
        public ElreviaInfo ElreviaInfo { get; set; }

        /// <summary>
        /// Guid.Empty when the file has none.
        /// </summary>
        [JsonPropertyName("installationid")]
        public Guid InstallationId { get; set; }

        /// <summary>
        /// True when the file names a product version.
        /// </summary>
        [JsonIgnore]
        public bool IsInstalled => ElreviaInfo?.Version != null;

        /// <summary>
        /// Throws when the file is missing or no valid JSON.
        /// </summary>
        public static TargetInfo LoadFromJson(string path)
        {
            return JsonSerializer.Deserialize<TargetInfo>(File.ReadAllText(path)) ?? new TargetInfo();
        }
    }

    /// <summary>
    /// The product part of the ".addon" file. Version is "generation.update", where update is
    /// patch * 10 + hotfix, e.g. 3.5.19.62 for generation 3.5.19, patch 6, hotfix 2.
    /// </summary>
    public sealed class ElreviaInfo
    {
        [JsonPropertyName("version")]
        public Version Version { get; set; }

        [JsonPropertyName("build_type")]
        public string BuildType { get; set; }

        [JsonPropertyName("build")]
        public int? Build { get; set; }

        /// <summary>
        /// "x64" or "x32"/"x86".
        /// </summary>
        [JsonPropertyName("platform")]
        public string Platform { get; set; }

        [JsonPropertyName("branch")]
        public string BranchName { get; set; }

        public Version GetGeneration() => new Version(Version.Major, Math.Max(Version.Minor, 0), Math.Max(Version.Build, 0), 0);

        public int GetPatch() => Math.Max(Version.Revision, 0) / 10;

        public int GetHotfix() => Math.Max(Version.Revision, 0) % 10;

        public int GetBit() => Platform?.Trim().ToLowerInvariant() is "x64" or "64" ? 64 : 32;

        /// <summary>
        /// The product version in the form the product ids use: patch.hotfix.build.0.
        /// </summary>
        public Version GetVersion() => new Version(GetPatch(), GetHotfix(), Build.GetValueOrDefault(), 0);
    }
}
