using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ELREVIA.Installer.Implementation;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Utils
{
	public static class SandboxUtils
	{
		/// <summary>
		/// Finds all Sandboxes in the specified directory
		/// Search all subdirectories and returns the parent directory of the first subdirectory that contains a .addon file
		/// </summary>
		/// <returns>An enumerable of all Sandboxes in the specified directory</returns>
		static IEnumerable<string> SandboxesInDirectory(string rootDir)
		{
			// A root that is itself an installed sandbox is returned alone; otherwise its
			// subdirectories are searched.
			if (TryGetInfo(rootDir, out _))
			{
				return new List<string> { rootDir };
			}

			var directoriesWithFile = new List<string>();
			foreach (var subDirectory in Directory.EnumerateDirectories(rootDir, "*", SearchOption.TopDirectoryOnly))
			{
				SandboxesInDirectory(subDirectory, directoriesWithFile);
			}
			return directoriesWithFile;
		}

		static void SandboxesInDirectory(string rootDir, List<string> directories)
		{
			// Recursion stops at the first directory with a .addon file, so nested ones are not
			// searched, and IsInstalled is not checked here. Directory access errors propagate.
			if (File.Exists(Path.Combine(rootDir, ".addon")))
			{
				directories.Add(rootDir);
				return;
			}
			foreach (var subDirectory in Directory.EnumerateDirectories(rootDir, "*", SearchOption.TopDirectoryOnly))
			{
				SandboxesInDirectory(subDirectory, directories);
			}
		}

		/// <summary>
		/// Determines whether a given directory contains a ELREVIA sandbox.
		/// </summary>
		/// <param name="directory">The directory to check.</param>
		/// <param name="infos">The collection of installation information.</param>
		/// <param name="sandBoxRootDirs">When this method returns, contains the root directories of the ELREVIA sandboxes found in the directory.</param>
		/// <returns><c>true</c> if the directory contains a ELREVIA sandbox; otherwise, <c>false</c>.</returns>
		public static bool DirectoryContainsElreviaSandbox(string directory, IEnumerable<IInstallationInfo> infos, out List<string> sandBoxRootDirs)
		{
			// Matching uses the exact, case-sensitive RootDirectory string, and only a
			// SandboxInstallationInfo counts.
			var infolist = infos.ToList();
			sandBoxRootDirs = new List<string>();
			var sandboxes = SandboxesInDirectory(directory).ToList();
			foreach (var sandbox in sandboxes)
			{
				var sandboxInstallInfo = infolist.FirstOrDefault(x => x.RootDirectory == sandbox);
				if (sandboxInstallInfo is SandboxInstallationInfo)
				{
					sandBoxRootDirs.Add(sandbox);
				}
			}
			return sandBoxRootDirs.Any();
		}

		public static bool TryGetInfo(string sandBoxDir, out TargetInfo targetInfo)
		{
			try
			{
				// Any load failure or a target that is not installed gives false with a null
				// targetInfo.
				targetInfo = TargetInfo.LoadFromJson(Path.Combine(sandBoxDir, ".addon"));
				if (targetInfo.IsInstalled)
				{
					return true;
				}
			}
			catch { }
			targetInfo = null;
			return false;
		}

		/// <summary>
		/// Get the path to the ELREVIA Sandbox prerequisites, either version 3.5.18 or version 3.5.19
		/// </summary>
		/// <param name="sandboxDir">The root directory of the sandbox in which the prerequisites are located</param>
		/// <returns></returns>
		public static string PrerequisitesPath(string sandboxDir)
		{
			if (string.IsNullOrEmpty(sandboxDir) || !Directory.Exists(sandboxDir))
			{
				return null;
			}
			// Returns the first matching file name; the order depends on the file system.
			return Directory.EnumerateFiles(sandboxDir, "*ELREVIA Sandbox Prerequisites*").FirstOrDefault();
		}

		/// <summary>
		/// Get a default installation path for an installation
		/// </summary>
		/// <param name="productId">The product id to compare</param>
		/// <param name="architecture">Architecture of the installation</param>
		/// <returns>A default installation path for an installation</returns>
		public static string DefaultInstallationPath(IProductId productId, Architecture architecture)
		{
			// x64 uses ProgramW6432; when that is unset, the x86 Program Files folder is used.
			var parentDir = architecture == Architecture.x64 ? Environment.GetEnvironmentVariable("ProgramW6432") : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
			parentDir ??= Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

			var installPathCandidate = Path.Combine(parentDir, productId.ProductIdString());

			if (Directory.Exists(installPathCandidate))
			{
				// Appends the first free suffix, _1, _2 and so on; only whether the directory
				// exists is checked.
				int i = 1;
				while (Directory.Exists($"{installPathCandidate}_{i}"))
				{
					++i;
				}

				installPathCandidate = $"{installPathCandidate}_{i}";
			}

			return installPathCandidate;
		}

		/// <summary>
		/// Determines whether the specified directory is a ELREVIA sandbox.
		/// </summary>
		/// <param name="directory">The directory to check.</param>
		/// <returns>True if the directory is a ELREVIA sandbox, false otherwise.</returns>
		public static bool DirectoryIsInsideSandbox(string directory)
		{
			if (directory == null)
			{
				throw new ArgumentNullException(nameof(directory));
			}

			var isInsideSandbox = false;

			var root = directory;

			// Climbs to the nearest existing ancestor first, so a path not yet created can still
			// be checked.
			while (root != null && !Directory.Exists(root))
			{
				root = Directory.GetParent(root)?.FullName;
			}

			while (root != null)
			{
				if (HasAddOnFile(root))
				{
					isInsideSandbox = true;
					break;
				}
				root = Directory.GetParent(root)?.FullName;
			}

			return isInsideSandbox;
		}

		static bool HasAddOnFile(string directory)
		{
			// Looks for a file named ".addOn"; whether case matters follows the file system.
			return Directory.EnumerateFiles(directory, ".addOn", SearchOption.TopDirectoryOnly).Any();
		}

		public static bool HasRegisteredSandbox(this Settings settings, string sandboxRootDir)
		{
			// An exact registered match wins over an exclusion. The exclusion is checked before
			// scanning below registered directories, and that scan walks the disk on each call.
			if (settings.Sandboxes.Any(x => x.Equals(sandboxRootDir, StringComparison.InvariantCultureIgnoreCase)))
			{
				return true;
			}
			if (settings.ExcludedSandboxes.Any(x => x.Equals(sandboxRootDir, StringComparison.InvariantCultureIgnoreCase)))
			{
				return false;
			}
			foreach (var dir in settings.Sandboxes)
			{
				if (!Directory.Exists(dir))
				{
					continue;
				}
				// at any directory level from the sandbox path downwards
				if (SandboxesInDirectory(dir).ToList().Any(x => x.Equals(sandboxRootDir, StringComparison.InvariantCultureIgnoreCase)))
				{
					return true;
				}
			}
			return false;
		}
	}
}
