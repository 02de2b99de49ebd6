/*
 * Implements ISystemRegistry and IRegistryKey on Microsoft.Win32.RegistryKey. Each call opens the
 * base key for the given hive and view, opens the named subkey, does its work and disposes what it
 * opened. Only ReadKey keeps its subkey open, wrapped in a SystemRegistryKey whose Dispose closes
 * it.
 */
using System;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace ELREVIA.Installer.Services
{
    [ExcludeFromCodeCoverage]
    [SupportedOSPlatform("windows")]
    public sealed class SystemRegistry : ISystemRegistry
    {
        public IRegistryKey ReadKey(RegistryHive hive, string name, RegistryView view = RegistryView.Default)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
            {
                RegistryKey key = baseKey.OpenSubKey(name);
                // Name keeps the last path segment, so ...\Uninstall\{GUID} gives {GUID}; a
                // missing subkey gives null.
                return key != null ? new SystemRegistryKey(key) { Name = key.Name[(key.Name.LastIndexOf('\\') + 1)..] } : null;
            }
        }

        public string[] GetSubKeyNames(RegistryHive hive, string name, RegistryView view = RegistryView.Default)
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey key = baseKey.OpenSubKey(name);
            // A missing key yields an empty array rather than null.
            return key != null ? key.GetSubKeyNames() : [];
        }

        public void DeleteValue(RegistryHive hive, string keyName, string valueName, RegistryView view = RegistryView.Default)
        {
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
                using RegistryKey key = baseKey.OpenSubKey(keyName, true);
                // Opened writable; a missing key or value does nothing, and any failure is
                // swallowed.
                if (key != null && key.GetValueNames().Contains(valueName))
                { 
                    key.DeleteValue(valueName);
                }
            }
            catch { /* no worries if it fails */ }
        }

        public void SetValue(RegistryHive hive, string keyName, string valueName, string value, RegistryView view = RegistryView.Default)
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey key = baseKey.OpenSubKey(keyName, true);
            // A missing key is skipped silently, but errors from opening or writing reach the
            // caller.
            key?.SetValue(valueName, value);
        }
    }

    [ExcludeFromCodeCoverage]
    [SupportedOSPlatform("windows")]
    internal sealed class SystemRegistryKey : IRegistryKey
    {
        private readonly RegistryKey _registryKey;

        public string Name { get; set; }
        /// <summary>
        /// A missing value gives null; any other value comes back as its ToString text.
        /// </summary>
        public string this[string valueName] => _registryKey.GetValue(valueName)?.ToString();

        public SystemRegistryKey(RegistryKey registryKey) => _registryKey = registryKey ?? throw new ArgumentNullException(nameof(registryKey));

        public void Dispose() => _registryKey.Dispose();
    }
}
