/*
 * Merges several customization providers into one lookup. A value counts as present if any
 * provider has it, and reading it asks only the first provider, in the order given, that reports
 * having it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ELREVIA.Installer.Customization;

namespace ELREVIA.Installer.Services
{
    public sealed class Customization : ICustomization
    {
        private readonly ICustomizationProvider[] _providers;

        public Customization(IEnumerable<ICustomizationProvider> providers)
        {
            // A null provider sequence becomes an empty array, so both lookups then report no
            // value instead of throwing.
            _providers = providers?.ToArray() ?? Array.Empty<ICustomizationProvider>();
        }

        public bool HasValue(string section, string name)
        {
            return _providers.Any(p => p.HasValue(section, name));
        }

        public object? GetValue(string section, string name)
        {
            return _providers.FirstOrDefault(p => p.HasValue(section, name))?.GetValue(section, name);
        }
    }
}
