using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorlaRix
{
	/// <summary>
	/// The plug-ins of an installation, read from its plug-in cache file and, for an installation in an
	/// additional folder, from the cache file of that folder.
	/// </summary>
	public class PlugInCache
	{
		#region construction

		/// <param name="additionalRootDirectory">The additional folder of the installation, or null.</param>
		public PlugInCache(string additionalRootDirectory)
		{
			_additionalRootDirectory = additionalRootDirectory;
		}

		#endregion construction

		#region actions / properties

		/// <summary>
		/// Loads the cache of the installation's root folder and, when this cache belongs to an additional
		/// folder, the cache of that folder (<paramref name="cacheFileStorage"/>).
		/// </summary>
		/// <exception cref="FileNotFoundException">A cache file does not exist (it has not been built yet).</exception>
		public void Load(string cacheFile, string cacheFileStorage)
		{
			_rootCache = LoadSingle(cacheFile);
			_storageCache = _additionalRootDirectory != null && cacheFileStorage != null
				? LoadSingle(cacheFileStorage)
				: null;
		}

		/// <summary>
		/// Returns the cached versions of a plug-in; none if it is not in the cache.
		/// </summary>
		public IEnumerable<Version> GetPlugInVersionsFast(Guid plugInGuid)
		{
			IEnumerable<Version> versions = _rootCache?.GetPlugInVersions(plugInGuid) ?? Enumerable.Empty<Version>();
			if (_storageCache != null)
			{
				versions = versions.Union(_storageCache.GetPlugInVersions(plugInGuid));
			}
			return versions;
		}

		/// <summary>
		/// Returns the information of a plug-in version, or null if it is not in the cache.
		/// </summary>
		public PlugInInformation GetPlugInInformation(PlugInName plugInName)
		{
			return _storageCache?.GetPlugInInformation(plugInName) ?? _rootCache?.GetPlugInInformation(plugInName);
		}

		#endregion actions / properties

		#region internal methods

		private static SinglePlugInCache LoadSingle(string stPath)
		{
			if (stPath == null)
			{
				throw new ArgumentNullException("stPath");
			}
			// The folder of a cache that was never built may be missing too; both mean "not built yet".
			if (!File.Exists(stPath))
			{
				throw new FileNotFoundException(string.Format("The plug-in cache file '{0}' does not exist.", stPath), stPath);
			}
			var cache = new SinglePlugInCache();
			cache.Load(stPath);
			return cache;
		}

		#endregion internal methods

		#region data members

		private readonly string _additionalRootDirectory;
		private SinglePlugInCache _rootCache;
		private SinglePlugInCache _storageCache;

		#endregion data members
	}
}
