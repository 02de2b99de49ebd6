/*
 * Registry access by hive and key path: list subkey names, open a key for reading, and delete or
 * set string values. Every member takes a RegistryView, which defaults to RegistryView.Default.
 */
using Microsoft.Win32;

namespace ELREVIA.Installer.Services
{
    public interface ISystemRegistry
    {
        string[] GetSubKeyNames(RegistryHive hive, string name, RegistryView view = RegistryView.Default);

        IRegistryKey ReadKey(RegistryHive hive, string name, RegistryView view = RegistryView.Default);

        void DeleteValue(RegistryHive hive, string keyName, string valueName, RegistryView view = RegistryView.Default);

        void SetValue(RegistryHive hive, string keyName, string valueName, string value, RegistryView view = RegistryView.Default);
    }
}
