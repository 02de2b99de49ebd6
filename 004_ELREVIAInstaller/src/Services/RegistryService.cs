/*
 * Reads and writes installer-related registry data under HKEY_LOCAL_MACHINE through
 * ISystemRegistry: the installed installer's version, the highest installed Sandbox Prerequisites
 * and Gateway products, a service's image path and a Run autostart entry. The version lookups scan
 * GUID-named subkeys of the Uninstall key, trying the 32-bit view first and the 64-bit view only
 * when nothing matched, and record the view that hit in SetupKey.Bit. The private readers hand the
 * matching key back open to the public method. Apart from a blank autostart name, failures are
 * logged or swallowed and come back as null or false.
 */
#nullable enable
using System;
using System.IO;
using System.Runtime.Versioning;
using Deployment.Repository;
using Deployment.Repository.Setup;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ELREVIA.Installer.Services
{
    [SupportedOSPlatform("windows")]
    public sealed class RegistryService : IRegistryService
    {
        private const RegistryHive HKLM = RegistryHive.LocalMachine;

        private const string KEY_AUTOSTART = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string KEY_SERVICES = @"SYSTEM\CurrentControlSet\Services";
        private const string KEY_UNINSTALL = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        private const string VALUE_PUBLISHER = "Publisher";
        private const string VALUE_DISPLAYNAME = "DisplayName";
        private const string VALUE_DISPLAYVERSION = "DisplayVersion";
        private const string VALUE_VERSION = "Version";

        private readonly ISystemRegistry _registry;
        private readonly ILogger<RegistryService> _logger;
        private readonly ICustomization _customization;

        public RegistryService(ISystemRegistry registry, ILogger<RegistryService> logger, ICustomization customization)
        {
            _registry = registry;
            _logger = logger;
            _customization = customization;
        }

        #region IRegistryService implementation

        public ArtifactId<SetupKey, SetupVersion>? GetInstallerVersion()
        {
            try
            {
                // ReadInstallerKey repeats this customization lookup, so the Product reported here
                // equals the DisplayName that matched.
                string appName = "Lanrovel PLC Designer Installer";
                if (_customization.HasValue("App", "AppName"))
                {
                    appName = _customization.GetValue("App", "AppName") as string;   
                }
                SetupKey key = new SetupKey
                {
                    Product = appName,
                    Bit = 32,
                };
                SetupVersion version = new SetupVersion();
                IRegistryKey? installerkey = ReadInstallerKey(HKLM, RegistryView.Registry32);
                if (installerkey == null)
                {
                    key.Bit = 64;
                    installerkey = ReadInstallerKey(HKLM, RegistryView.Registry64);
                }
                if (installerkey != null)
                {
                    // IsValidInstallerKey already required this value to parse as uint, so Parse
                    // succeeds; for example 0x02030005 gives Generation "2", Patch 3 and Hotfix 5.
                    uint intversion = uint.Parse(installerkey[VALUE_VERSION]);
                    // <generation>.<patch>.<hotfix>.<build>
                    key.Generation = (intversion >> 24 & 0xFF).ToString();
                    version.Patch = (int)(intversion >> 16 & 0xFF);
                    version.Hotfix = (int)(intversion & 0xFFFF);
                    // Revision is -1 when DisplayVersion has fewer than four parts, and then Build
                    // keeps its default.
                    if (Version.TryParse(installerkey[VALUE_DISPLAYVERSION], out Version? displayVersion) && displayVersion.Revision >= 0)
                    {
                        version.Build = displayVersion.Revision;
                    }
                    return new SetupId(key, version);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read installer version.");
            }
            return null;
        }

        /// <summary>
        /// Removes name from the Run key in both views, then writes the command to the 32-bit view
        /// only. Returns true only after that write; a blank shellCommand only removes the entry
        /// and returns false, as does a failed write.
        /// </summary>
        public bool CreateAutostartEntry(string name, string shellCommand)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException($"{nameof(name)} must not be null or empty.", nameof(name));

            try
            {
                try //Wow6432Node
                {
                    _registry.DeleteValue(HKLM, KEY_AUTOSTART, name, RegistryView.Registry32);
                    _registry.DeleteValue(HKLM, KEY_AUTOSTART, name, RegistryView.Registry64);
                }
                catch { /* do not worry */ }
                if (!string.IsNullOrWhiteSpace(shellCommand))
                {
                    _registry.SetValue(HKLM, KEY_AUTOSTART, name, shellCommand, RegistryView.Registry32);
                    return true; //only for 32 bit apps
                }
            }
            catch { }
            return false;
        }

        public string? GetServiceImagePath(string serviceName)
        {
            try
            {
                using IRegistryKey registryKey = _registry.ReadKey(HKLM, Path.Combine(KEY_SERVICES, serviceName), RegistryView.Default);
                // Trim strips quote characters at both ends only, so a quoted "C:\svc.exe" becomes
                // C:\svc.exe; a missing key or value, or any exception, gives null.
                return registryKey?["ImagePath"]?.Trim('"');
            }
            catch { return null; }
        }

        public ArtifactId<SetupKey, SetupVersion>? GetSandboxPrerequisites(Version? version = null)
        {
            // Accepts the first candidate, then only one whose DisplayVersion parses and is
            // strictly greater, so on a tie the earlier subkey wins. If the current holder's
            // DisplayVersion does not parse, Parse throws and ReadHighestProductKey rejects the
            // candidate.
            bool HighestDisplayVersion(IRegistryKey newValue, IRegistryKey currentHighestValue)
            {
                if (currentHighestValue == null)
                    return true;

                var displayVersion = Version.Parse(currentHighestValue[VALUE_DISPLAYVERSION]);
                if (Version.TryParse(newValue[VALUE_DISPLAYVERSION], out var version)
                    && version > displayVersion)
                    return true;

                return false;
            }
            try
            {
                SetupKey key = new()
                {
                    Product = "ELREVIA Sandbox Prerequisites",
                    Bit = 32,
                };
                SetupVersion setupVersion = new();
                // IsValidSandboxPrerequisitesKey compares the full DisplayVersion with version
                // when one is given.
                IRegistryKey? registryKey = ReadHighestProductKey(HKLM, RegistryView.Registry32, version, IsValidSandboxPrerequisitesKey, HighestDisplayVersion);
                if (registryKey == null)
                {
                    key.Bit = 64;
                    registryKey = ReadHighestProductKey(HKLM, RegistryView.Registry64, version, IsValidSandboxPrerequisitesKey, HighestDisplayVersion);
                }
                if (registryKey != null)
                {
                    if (Version.TryParse(registryKey[VALUE_DISPLAYVERSION], out Version? elreviaVersion))
                    {
                        key.Generation = $"{elreviaVersion.Major}.{elreviaVersion.Minor}.{elreviaVersion.Build}";
                        // <generation>.<patch>.<hotfix>.<build> : elrevia version = major.minor.build.patch
                        // => 'patch': replaced with '.<patch revision devided by 10 (first two digits)>'
                        setupVersion.Patch = elreviaVersion.Revision / 10;
                        // => 'hotfix': not set
                        // => 'build': not set
                    }
                    // ReadHighestProductKey returned this key open, so it is released here once
                    // its values are read.
                    registryKey.Dispose();

                    return new SetupId(key, setupVersion);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read ELREVIA Sandbox Prerequisites version.");
            }
            return null;
        }

        /// <summary>
        /// Same lookup as GetSandboxPrerequisites for the Gateway product, except that
        /// IsValidGatewayKey divides the revision by 10 before comparing with a requested version,
        /// matching the Patch computed below.
        /// </summary>
        public ArtifactId<SetupKey, SetupVersion>? GetGateway(Version? version = null)
        {
            bool HighestDisplayVersion(IRegistryKey newValue, IRegistryKey currentHighestValue)
            {
                if (currentHighestValue == null)
                    return true;

                var displayVersion = Version.Parse(currentHighestValue[VALUE_DISPLAYVERSION]);
                if (Version.TryParse(newValue[VALUE_DISPLAYVERSION], out var version)
                    && version > displayVersion)
                    return true;

                return false;
            }
            try
            {
                SetupKey key = new()
                {
                    Product = "ELREVIA Gateway",
                    Bit = 32,
                };
                SetupVersion setupVersion = new();
                IRegistryKey? registryKey = ReadHighestProductKey(HKLM, RegistryView.Registry32, version, IsValidGatewayKey, HighestDisplayVersion);
                if (registryKey == null)
                {
                    key.Bit = 64;
                    registryKey = ReadHighestProductKey(HKLM, RegistryView.Registry64, version, IsValidGatewayKey, HighestDisplayVersion);
                }
                if (registryKey != null)
                {
                    if (Version.TryParse(registryKey[VALUE_DISPLAYVERSION], out Version? elreviaVersion))
                    {
                        key.Generation = $"{elreviaVersion.Major}.{elreviaVersion.Minor}.{elreviaVersion.Build}";
                        // <generation>.<patch>.<hotfix>.<build> : elrevia version = major.minor.build.patch
                        // => 'patch': replaced with '.<patch revision devided by 10 (first two digits)>'
                        setupVersion.Patch = elreviaVersion.Revision / 10;
                        // => 'hotfix': not set
                        // => 'build': not set
                    }
                    registryKey.Dispose();

                    return new SetupId(key, setupVersion);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to read ELREVIA Gateway version.");
            }
            return null;
        }
        #endregion

        #region private methods
        /// <param name="filter">function(registryKey:= key under 'key'; version: from parameter 'version'; return value:= true, when registy key is a valid key)</param>
        /// <param name="compare">function(registryKey:= key under 'key'; registryKey:= current highiest key; return value:= true, when registy key is higher than the current highiest)</param>
        private IRegistryKey? ReadHighestProductKey(RegistryHive hive, RegistryView view, Version version, Func<IRegistryKey, Version, bool> filter, Func<IRegistryKey, IRegistryKey, bool> compare)
        {
            var subkeys = _registry.GetSubKeyNames(hive, KEY_UNINSTALL, view);
            if (subkeys == null)
                return null;

            // Open key of the best match so far; a better match disposes it, and the survivor is
            // returned open for the caller to dispose.
            IRegistryKey currentHighestKey = null;
            foreach (var subkey in subkeys)
            {
                // Names containing InstallShield are skipped, as is any name Guid.TryParse
                // rejects; that parser also accepts braced GUID names.
                if (subkey == null || subkey.Contains("InstallShield"))
                    continue;

                if (!Guid.TryParse(subkey, out _))
                    continue;

                IRegistryKey registryKey = _registry.ReadKey(hive, Path.Combine(KEY_UNINSTALL, subkey), view);
                try
                {
                    // An exception from the filter or comparer, such as a missing value, counts as
                    // a rejection, and the candidate falls through to be disposed.
                    if (filter(registryKey, version) && compare(registryKey, currentHighestKey))
                    {
                        currentHighestKey?.Dispose();
                        currentHighestKey = registryKey;
                        continue;
                    }
                }
                catch { }

                registryKey?.Dispose();
            }
            return currentHighestKey;
        }

        /// <summary>
        /// Returns the first GUID-named Uninstall subkey in this view whose publisher, display name
        /// and numeric Version match, not the highest; that key is returned open and every other
        /// opened key is disposed.
        /// </summary>
        private IRegistryKey? ReadInstallerKey(RegistryHive hive, RegistryView view)
        {
            var subkeys = _registry.GetSubKeyNames(hive, KEY_UNINSTALL, view);
            if (subkeys == null)
                return null;

            string appName = "Lanrovel PLC Designer Installer";
            if (_customization.HasValue("App", "AppName"))
            {
                appName = _customization.GetValue("App", "AppName") as string;
            }
            // Default publisher, overridable through App/Publisher and compared case-insensitively
            // in IsValidInstallerKey.
            string publisher = "ELREVIA GmbH";
            if (_customization.HasValue("App", VALUE_PUBLISHER))
            {
                publisher = _customization.GetValue("App", VALUE_PUBLISHER) as string;
            }

            foreach (var subkey in subkeys)
            {
                if (subkey == null || subkey.Contains("InstallShield"))
                    continue;

                if (!Guid.TryParse(subkey, out _))
                    continue;

                IRegistryKey registryKey = _registry.ReadKey(hive, Path.Combine(KEY_UNINSTALL, subkey), view);
                try
                {
                    if (IsValidInstallerKey(registryKey, appName, publisher))
                    {
                        return registryKey;
                    }
                }
                catch { }

                registryKey?.Dispose();
            }
            return null;
        }



        private static bool IsValidInstallerKey(IRegistryKey key, string appName, string publisher)
        {
            if (key == null)
                return false;

            if (!string.Equals(key[VALUE_PUBLISHER], publisher, StringComparison.OrdinalIgnoreCase))
                return false;

            // string.Equals without a comparison argument is ordinal and case-sensitive, unlike
            // the publisher check above.
            if (!string.Equals(key[VALUE_DISPLAYNAME], appName))
                return false;

            // Guarantees that uint.Parse in GetInstallerVersion succeeds for a key that passes
            // here.
            if (!uint.TryParse(key[VALUE_VERSION], out uint version))
                return false;

            return true;
        }

        private static bool IsValidSandboxPrerequisitesKey(IRegistryKey key, Version version)
        {
            if (key == null)
                return false;

            if (!string.Equals(key[VALUE_PUBLISHER], "ELREVIA GmbH", StringComparison.OrdinalIgnoreCase))
                return false;

            string displayname = key[VALUE_DISPLAYNAME];
            string prefix = "ELREVIA Sandbox Prerequisites";
            // A missing DisplayName makes StartsWith throw, which ReadHighestProductKey treats as
            // a rejection.
            if (!displayname.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return false;

            // With no requested version, any DisplayVersion is accepted, even one that does not
            // parse.
            if (version != null)
            {
                if (!Version.TryParse(key[VALUE_DISPLAYVERSION], out Version elreviaVersion))
                    return false;

                if (!elreviaVersion.Equals(version))
                    return false;
            }

            return true;
        }

        private static bool IsValidGatewayKey(IRegistryKey key, Version version)
        {
            if (key == null)
                return false;

            if (!string.Equals(key[VALUE_PUBLISHER], "ELREVIA GmbH", StringComparison.OrdinalIgnoreCase))
                return false;

            string displayname = key[VALUE_DISPLAYNAME];
            string prefix = "ELREVIA Gateway";
            if (!displayname.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return false;

            if (version != null)
            {
                if (!Version.TryParse(key[VALUE_DISPLAYVERSION], out Version elreviaVersion))
                    return false;

                if (elreviaVersion.Revision > 0)
                {
                    elreviaVersion = new Version(elreviaVersion.Major, elreviaVersion.Minor, elreviaVersion.Build, elreviaVersion.Revision / 10);
                }

                if (!elreviaVersion.Equals(version))
                    return false;
            }

            return true;
        }
        #endregion
    }
}
