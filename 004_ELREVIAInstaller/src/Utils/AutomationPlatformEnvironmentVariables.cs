/*
 * Turns installation placeholders in a path into absolute directories under the install root, then
 * expands ordinary environment variables, and tests whether a path starts with the
 * repository-location token. Null or empty paths are returned as they are.
 */
using System;
using System.IO;

namespace ELREVIA.Installer.Utils
{
	public static class AutomationPlatformEnvironmentVariables
	{
		public static string ResolvePath(string path, IInstallationInfo info)
		{
			if (string.IsNullOrEmpty(path))
			{
				return path;
			}

			path = path.Replace("%AP_PLUGINS%", Path.Combine(info.RootDirectory, info.RelativePluginsPath));
			path = path.Replace("%AP_COMMON%", Path.Combine(info.RootDirectory, info.RelativeCommonPath));
			path = path.Replace("%AP_PROFILES%", Path.Combine(info.RootDirectory, info.RelativeProfilesPath));
			path = path.Replace("%DESKTOP%", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
			path = path.Replace("%AP_ROOT%", Path.Combine(new[] { info.RootDirectory })); // <- Important: This needs to be applied last since it is contained in some environment variables above

			// Remaining %NAME% tokens are filled from the process environment; unknown ones stay
			// in the text unchanged.
			path = Environment.ExpandEnvironmentVariables(path);

			return path;
		}

		public static bool UsesRepositoryLocation(string path)
		{
			if(string.IsNullOrWhiteSpace(path))
			{
				return false;
			}

			// Only a leading token counts, matched case-insensitively; a token later in the path
			// returns false.
			return path.StartsWith("%REPOSITORY_LOCATION%", StringComparison.InvariantCultureIgnoreCase);
		}
	}
}
