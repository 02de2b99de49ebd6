/*
 * Extension methods on an installation that turn profile names into loaded profiles and list what
 * a profile can use from the installation's plug-in cache. GetProfileData looks each name up among
 * the installation's profile files. GetSupportedTypes and GetPlugins both load the plug-in cache,
 * and build it first if loading fails. For each profile entry, they then pick the cached version
 * that meets the profile's version constraint. Entries with no matching version are left out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorlaRix;
using TorlaRix.Components;
using ELREVIA.Installer;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.PlugInCache;

namespace ELREVIA.Installer
{
	/// <summary>
	/// Used to manage profiles for automation platform
	/// </summary>
	public static class ProfileUtils
	{
		/// <summary>
		/// Get ProfileData from the given product information
		/// </summary>
		/// <param name="info">Product information</param>
		/// <param name="profileNames">Profile names</param>
		public static IEnumerable<Profile> GetProfileData(this IInstallationInfo info, IEnumerable<string> profileNames)
		{
			// This is an iterator, so none of these checks or file lookups run until the caller
			// enumerates it; a null info yields an empty sequence.
			if (info != null)
			{
				if(profileNames is null)
				{
					yield break;
				}

				// The file list is read once and cached in an array, so every name is matched
				// against the same snapshot.
				var profilePaths = info.GetProfileFiles().Select(path => new { FullPath = path, FileName = Path.GetFileName(path) }).ToArray();

				foreach (var name in profileNames)
				{
					// For a name like "Base", "Base.profile.xml" wins over "Base.profile"; both
					// matches ignore case. Names with neither file are skipped silently.
					var profileFile = profilePaths.FirstOrDefault(x => x.FileName.Equals(name + ".profile.xml", StringComparison.OrdinalIgnoreCase))
						?? profilePaths.FirstOrDefault(x => x.FileName.Equals(name + ".profile", StringComparison.OrdinalIgnoreCase));

					if (profileFile is not null)
					{
						yield return Profile.FromFile(profileFile.FullPath);
					}
				}
			}
		}

		/// <summary>
		/// Get supported types of a profile
		/// </summary>
		/// <param name="installation">Product information</param>
		/// <param name="profile">Profile </param>
		/// <param name="shellService">Shell service</param>
		public static IEnumerable<GuidAndVersion> GetSupportedTypes(this IInstallationInfo installation, Profile profile, IShellService shellService)
		{
			PlugInCache cache;
			try
			{
				// A failed load triggers one cache rebuild, using the shell's elevation state,
				// then a second load; if that load fails too, its exception reaches the caller.
				cache = PlugInCacheUtils.LoadPluginCache(installation, shellService);
			}
			catch (LoadingPlugInCacheFailedException)
			{
				PlugInCacheUtils.CreatePlugInCache(installation, shellService, shellService.IsElevated());
				cache = PlugInCacheUtils.LoadPluginCache(installation, shellService);
			}

			var entries = profile.GetEntries();
			var availableTypes = new List<GuidAndVersion>();

			foreach (var pluginId in entries)
			{
				var versionConstraint = profile.GetVersionConstraint(pluginId);
				// The constraint picks a version only from those the cache holds for this plug-in;
				// null means none fits.
				var pluginVersionInCache = versionConstraint.FindVersionFast(cache.GetPlugInVersionsFast(pluginId));
				if (pluginVersionInCache is not null)
				{
					var pluginInfo = cache.GetPlugInInformation(new PlugInName(pluginId, pluginVersionInCache));
					// Every type of the chosen plug-in version is added, each tagged with that
					// plug-in version rather than a type version.
					availableTypes.AddRange(pluginInfo.TypeInfosFast.Select(ti => new GuidAndVersion(ti.TypeGuid, pluginVersionInCache)));
				}
			}

			// Unlike GetPlugins, this builds the whole list eagerly, so cache loading happens at
			// call time.
			return availableTypes;
		}

		/// <summary>
		/// Get plugins of a profile
		/// </summary>
		/// <param name="installation">Product information</param>
		/// <param name="profile">Profile </param>
		/// <param name="shellService">Shell service</param>
		public static IEnumerable<GuidAndVersion> GetPlugins(this IInstallationInfo installation, Profile profile, IShellService shellService)
		{
			PlugInCache cache;
			try
			{
				// GetPlugins is an iterator, so this cache load and any rebuild are deferred until
				// the first enumeration.
				cache = PlugInCacheUtils.LoadPluginCache(installation, shellService);
			}
			catch (LoadingPlugInCacheFailedException)
			{
				// Try with current user.
				try
				{
					// A rebuild for the current user is tried first; only if that throws does it
					// retry with elevation.
					PlugInCacheUtils.CreatePlugInCache(installation, shellService, false);
				}
				catch (LoadingPlugInCacheFailedException)
				{
					// Plugins must be installed... this might take a while...
					PlugInCacheUtils.CreatePlugInCache(installation, shellService, true);
				}

				cache = PlugInCacheUtils.LoadPluginCache(installation, shellService);
			}

			var entries = profile.GetEntries();
			foreach (var pluginId in entries)
			{
				var versionConstraint = profile.GetVersionConstraint(pluginId);
				var pluginVersionInCache = versionConstraint.FindVersionFast(cache.GetPlugInVersionsFast(pluginId));

				if (pluginVersionInCache is not null)
				{
					// Only the plug-in GUID and resolved version are returned, not its types.
					yield return new GuidAndVersion(pluginId, pluginVersionInCache);
				}
			}
		}
	}
}
