/*
 * Turns a setup display name into a SetupId: a key of product, generation and bit width, plus a
 * version of patch, hotfix, build and annotation. Three naming formats are tried in order, newer
 * style, then older dotted style, then the style with a "V" prefix, and the first match wins. When
 * none matches, the result is null. An overload replaces the detected bit width with a given
 * architecture.
 */
using System;
using System.Text.RegularExpressions;
using ELREVIA.Installer.Models;
using Deployment.Repository.Setup;

namespace ELREVIA.Installer.Utils
{
    public static class SetupIdParser
    {
        /// <summary>
        /// Example: "Tool V5.2 SP3 Patch 4" gives product "Tool", generation "5.2 SP3" and patch 4.
        /// A "64" right after the name marks 64-bit. There is no end anchor, so trailing text is
        /// ignored.
        /// </summary>
        private static readonly Regex VersionsBeforeSP13 = new Regex(@"^(\D*)(64)?\sV(\d*)\.(\d*)(\sSP(\d*))?(\sPatch (\d*))?");
        private static readonly Regex NiceStyleOlderVersions = new Regex(@"^(\D*)(64)?\s(\d*)\.(\d*)\.(\d*)\.(\d*)(\sBuild (\d*))?(\s(.*))?$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Example: "Tool 2023.1.2 Build 7" gives generation "2023", patch 1, hotfix 2 and build 7.
        /// The generation must be exactly four digits.
        /// </summary>
        private static readonly Regex NiceStyleNewerVersions = new Regex(@"^(\D*)(64)?\s(\d{4})(\.(\d*))?(\.(\d*))?(\sBuild (\d*))?(\s(.*))?$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private const string ServicePackPrefix = " SP";
        
        public static SetupId Parse(string displayName, Architecture bit)
        {
            // Passes a null result straight through, so no bit width is set when nothing matched.
            var parsed = Parse(displayName);
            if (parsed == null)
            {
                return parsed;
            }
            // Replaces the bit width inferred from the name with the enum's numeric value.
            parsed.Key.Bit = (int) bit;
            return parsed;
        }

        public static SetupId Parse(string displayName)
        {
            if (displayName == null) throw new ArgumentNullException(nameof(displayName));

            // A name matching more than one pattern takes the earliest parser's result.
            return ParseNiceStyleNewerVersions(displayName) ?? ParseNiceStyleOlderVersions(displayName) ?? ParseVersionsBeforeSP13(displayName);
        }

        private static SetupId? ParseNiceStyleNewerVersions(string spec)
        {
            var match = NiceStyleNewerVersions.Match(spec);
            if (match.Success)
            {
                SetupKey key = new SetupKey
                {
                    Product = match.Groups[1].Value.Trim(),
                    Generation = match.Groups[3].Value,
                };
                key.Bit = match.Groups[2].Length > 0 ? 64 : 32;

                // TryParse leaves 0 when an optional group is absent, so missing patch, hotfix or
                // build parts read as zero.
                int.TryParse(match.Groups[5].Value, out int patch);
                int.TryParse(match.Groups[7].Value, out int hotfix);
                int.TryParse(match.Groups[9].Value, out int build);
                SetupVersion version = new SetupVersion
                {
                    Patch = patch,
                    Hotfix = hotfix,
                    Build = build,
                    Annotation = match.Groups[11].Length > 0 ? match.Groups[11].Value : null
                };
                return new SetupId(key, version);
            }

            return null;
        }

        private static SetupId? ParseNiceStyleOlderVersions(string spec)
        {
            var match = NiceStyleOlderVersions.Match(spec);
            if (match.Success)
            {
                SetupKey key = new SetupKey
                {
                    Product = match.Groups[1].Value.Trim(),
                    Generation = $"{match.Groups[3]}.{match.Groups[4]}"
                };
                    
                    
                // The third number is always appended as a service pack, even when it is empty.
                key.Generation += $"{ServicePackPrefix}{match.Groups[5]}";
                key.Bit = match.Groups[2].Length > 0 ? 64 : 32;

                int.TryParse(match.Groups[6].Value, out var patch);
                int.TryParse(match.Groups[8].Value, out var build);
                SetupVersion version = new SetupVersion
                {
                    Patch = patch / 10,
                    Hotfix = patch % 10,
                    Build = build,
                    Annotation = match.Groups[10].Length > 0 ? match.Groups[10].Value : null
                };
                return new SetupId(key, version);
            }

            return null;
        }

        private static SetupId? ParseVersionsBeforeSP13(string spec)
        {
            var match = VersionsBeforeSP13.Match(spec);
            if (match.Success)
            {
                SetupKey key = new SetupKey
                {
                    Product = match.Groups[1].Value.Trim().Replace("ElreVia", "ELREVIA"),
                    Generation = $"{match.Groups[3]}.{match.Groups[4]}",
                    Bit = match.Groups[2].Length > 0 ? 64 : 32
                };

                // The service pack is appended only when an SP part was present, unlike the older
                // dotted style.
                if (int.TryParse(match.Groups[6].Value, out var sp))
                {
                    key.Generation += $"{ServicePackPrefix}{sp}";
                }

                int.TryParse(match.Groups[8].Value, out var patch);

                // This format has no hotfix, build or annotation, so they are fixed at zero or
                // null.
                SetupVersion version = new SetupVersion
                {
                    Patch = patch,
                    Hotfix = 0,
                    Build = 0,
                    Annotation = null
                };
                return new SetupId(key, version);
            }
            return null;
        }
    }
}
