/*
 * Finds "*.plugin.dll" files under a root directory, loads each one into its own
 * PluginLoadContext, and exposes instances of the plugin types that implement the provider
 * interfaces. Assemblies are loaded eagerly in the constructor. Provider objects are created on
 * first access and cached, and Customization is built on its first read. Load and instantiation
 * errors are logged and skipped, so a broken plugin only loses its own providers.
 * GetCustomIdentifier takes its name from the customization first, then from the first
 * installation provider.
 */
using Microsoft.Extensions.Logging;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Services;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ELREVIA.Installer.Extensibility
{
    /// <summary>
    /// Default implementation of <see cref="IPluginProvider"/>,
    /// that provides installer plugins that are placed in a directory
    /// </summary>
    public sealed class PluginProvider : IPluginProvider
    {
        /// <summary>
        /// Holds the loaded plugin assemblies in file enumeration order. This order also decides
        /// which providers come first, and so which installation provider GetCustomIdentifier uses.
        /// </summary>
        private readonly Assembly[] _plugins;
        private readonly ILogger _logger;

        /// <summary>
        /// Each Lazy builds its array once, so every enumeration of the matching property returns
        /// the same provider instances.
        /// </summary>
        private readonly Lazy<IInstallationProvider[]> _installationProviders;
        private readonly Lazy<IPackageInfoProvider[]> _packageInfoProviders;
        private readonly Lazy<IExecutableHandlerProvider[]> _executableHandlerProvider;
        private readonly Lazy<IReporter[]> _reporterProvider;

        private ICustomization _customization;

        public ICustomization Customization
        {
            get
            {
                // On the first read, builds the customization from every ICustomizationProvider
                // found in the plugins and caches it for later reads.
                if (_customization == null)
                {
                    _customization = new Services.Customization(CreateAllProviders<ICustomizationProvider>());
                }
                return _customization;
            }
        }

        public IEnumerable<IInstallationProvider> InstallationProviders => _installationProviders.Value;
        public IEnumerable<IPackageInfoProvider> PackageInfoProviders => _packageInfoProviders.Value;
        public IEnumerable<IExecutableHandlerProvider> ExecutableHandlerProviders => _executableHandlerProvider.Value;
        public IEnumerable<IReporter> ReporterProvider => _reporterProvider.Value;

        public bool HasOemPlugin { get; init; }

        public PluginProvider(string rootDir, ILogger logger = null)
        {
            _logger = logger;
            _plugins = LoadPlugins(rootDir).ToArray();

            // True when at least one plugin assembly loaded, even if that assembly contains no
            // providers.
            HasOemPlugin = _plugins.Any();

            // don't use constructor arguments in lambda: they are already executed but dynamically loaded libraries are not yet available!
            _installationProviders = new Lazy<IInstallationProvider[]>(() => CreateAllProviders<IInstallationProvider>().ToArray());
            _packageInfoProviders = new Lazy<IPackageInfoProvider[]>(() => CreateAllProviders<IPackageInfoProvider>().ToArray());
            _executableHandlerProvider = new Lazy<IExecutableHandlerProvider[]>(() => CreateAllProviders<IExecutableHandlerProvider>().ToArray());
            _reporterProvider = new Lazy<IReporter[]>(() => CreateAllProviders<IReporter>().ToArray());
        }

        public string GetCustomIdentifier()
        {
            // The customization value wins if present. After file-name sanitizing, surrounding
            // whitespace and then leading or trailing hyphens are stripped. A blank result falls
            // through to the next source.
            if (this.Customization.TryGetValue("Services", "Identifier", out string brand))
            {
                var normalized = IOUtils.MakeValidFileName(brand)?.Trim().Trim('-');
                if (!String.IsNullOrWhiteSpace(normalized))
                {
                    return normalized;
                }
            }

            // Falls back to the first installation provider's Identifier. Reading it builds the
            // lazy provider array if that has not happened yet.
            if (InstallationProviders.Any())
            {
                var normalized = IOUtils.MakeValidFileName(InstallationProviders.First().Identifier)?.Trim()?.Trim('-');
                if (!String.IsNullOrWhiteSpace(normalized))
                {
                    return normalized;
                }
            }

            // Null when neither source yields a non-blank name.
            return null;
        }

        /// <summary>
        /// Iterator: providers are created only as the result is enumerated, one assembly at a time
        /// in load order.
        /// </summary>
        private IEnumerable<TProviderInterface> CreateAllProviders<TProviderInterface>()
            where TProviderInterface : class
        {
            foreach (var assembly in _plugins)
            {
                foreach (var provider in CreateProviders<TProviderInterface>(assembly))
                {
                    yield return provider;
                }
            }
        }

        private IEnumerable<TProviderInterface> CreateProviders<TProviderInterface>(Assembly assembly)
            where TProviderInterface : class
        {
            IEnumerable<Type> providerTypes;
            try
            {
                // Types that match but cannot be instantiated, such as abstract types, interfaces
                // or types without a public parameterless constructor, make CreateInstance throw
                // below. That error is logged and the type skipped.
                providerTypes = assembly.GetTypes().Where(type => typeof(TProviderInterface).IsAssignableFrom(type));
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to load provider types from plugin assembly: " + assembly.FullName);
                // A plugin whose types cannot be loaded yields no providers of this kind; the
                // other plugins still contribute theirs.
                yield break;
            }


            foreach (var providerType in providerTypes)
            {
                TProviderInterface provider = null;
                try
                {
                    provider = Activator.CreateInstance(providerType) as TProviderInterface;
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Failed to create instance of " + providerType.Name);
                }

                if (provider != null)
                {
                    yield return provider;
                }
            }
        }

        private IEnumerable<Assembly> LoadPlugins(string rootDir)
        {
            // A missing directory simply means there are no plugins.
            if (!Directory.Exists(rootDir))
            {
                yield break;
            }

            string[] pluginFiles;
            try
            {
                // Searches recursively, and only file names ending in ".plugin.dll" count.
                pluginFiles = Directory.GetFiles(rootDir, "*.plugin.dll", SearchOption.AllDirectories);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, $"Failed to access plugin directory: '{rootDir}'");
                yield break;
            }

            foreach (var pluginFile in pluginFiles)
            {
                Assembly plugin = null;
                try
                {
                    plugin = LoadPlugin(pluginFile);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Failed to load plugin assembly: " + Path.GetFileName(pluginFile));
                }

                if (plugin != null)
                {
                    yield return plugin;
                }
            }
        }

        private Assembly LoadPlugin(string pluginLocation)
        {
            _logger?.LogTrace($"Loading plugin from: {pluginLocation}");

            // A fresh context for each plugin keeps every plugin's dependency versions separate.
            var context = new PluginLoadContext(pluginLocation);
            // The assembly name is the file name without ".dll", e.g. "Foo.plugin.dll" becomes
            // "Foo.plugin". The context's Load override then maps that name back to the file
            // through its resolver.
            return context.LoadFromAssemblyName(new AssemblyName(Path.GetFileNameWithoutExtension(pluginLocation)));
        }
    }
}
