/*
 * Gives a plugin its own assembly load context, which resolves managed and native dependencies
 * from that plugin's dependency metadata through AssemblyDependencyResolver.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace ELREVIA.Installer.Extensibility
{
    /// <summary>
    /// A specific <see cref="AssemblyLoadContext"/> for loading Installer plugins
    /// </summary>
    internal sealed class PluginLoadContext : AssemblyLoadContext
    {
        private readonly AssemblyDependencyResolver _resolver;

        public PluginLoadContext(string pluginPath)
        {
            _resolver = new AssemblyDependencyResolver(pluginPath);
        }

        protected override Assembly Load(AssemblyName assemblyName)
        {
            var assemblyPath = _resolver.ResolveAssemblyToPath(assemblyName);
            if (assemblyPath != null)
            {
                return LoadFromAssemblyPath(assemblyPath);
            }

            // Returning null lets the default load context supply any assembly the resolver does
            // not know, such as shared framework or host assemblies.
            return null;
        }

        protected override nint LoadUnmanagedDll(string unmanagedDllName)
        {
            var libraryPath = _resolver.ResolveUnmanagedDllToPath(unmanagedDllName);
            if (libraryPath != null)
            {
                return LoadUnmanagedDllFromPath(libraryPath);
            }

            // IntPtr.Zero likewise hands native library lookup back to the runtime's default
            // probing.
            return System.IntPtr.Zero;
        }
    }
}
