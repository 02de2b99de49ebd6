/*
 * Read-only registry key with a name and value lookup by name; dispose it after use.
 */
using System;

namespace ELREVIA.Installer.Services
{
    public interface IRegistryKey : IDisposable
    {
        string Name { get; }

        string this[string valueName] { get; }
    }
}
