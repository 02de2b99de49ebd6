using System;
using System.Text;
using Deployment.Repository;
using Deployment.Repository.Setup;

namespace ELREVIA.Installer
{
	/// <summary>
	/// Extensions for setup related operations.
	/// </summary>
	public static class SetupExtensions
	{
		/// <summary>
		/// Determines whether the key and version of the <paramref name="setupId"/> is equal to the other <paramref name="otherId"/>.
		/// </summary>
		public static bool SetupIdEquals(this ArtifactId<SetupKey, SetupVersion> setupId, ArtifactId<SetupKey, SetupVersion> otherId)
		{
			// A null on either side gives false, including when both are null.
			return setupId?.Key.SetupKeyEquals(otherId?.Key) == true && setupId?.Version.SetupVersionEquals(otherId?.Version) == true;
		}

		/// <summary>
		/// Determines whether the <paramref name="setupKey"/> is equal to the other <paramref name="otherKey"/> based on the given SetupHandler.
		/// </summary>
		public static bool SetupKeyEquals(this SetupKey setupKey, SetupKey otherKey)
		{
			// Equality is decided by the SetupHandler.Bare comparers, not by reference or by field
			// values.
			return SetupHandler.Bare.KeyComparer.Compare(setupKey, otherKey) == 0;
		}

		/// <summary>
		/// Determines whether the version of the <paramref name="setupVersion"/> is equal to the other <paramref name="otherVersion"/> based on the given SetupHandler.
		/// </summary>
		public static bool SetupVersionEquals(this SetupVersion setupVersion, SetupVersion otherVersion)
		{
			return SetupHandler.Bare.VersionComparer.Compare(setupVersion, otherVersion) == 0;
		}

		/// <summary>
		/// Converts the generation of a SetupKey to a Version.
		/// </summary>
		/// <param name="setupKey">The SetupKey to convert.</param>
		/// <returns>A Version representing the generation of the SetupKey.</returns>
		public static Version GenerationAsVersion(this SetupKey setupKey)
		{
			var generation = setupKey?.Generation;

			// Replace " SP" with "." to convert ELREVIA 3.5 SP18 to 3.5.18
			if (generation?.Contains(" SP") == true)
			{
				generation = generation.Replace(" SP", ".");
			}

			// Add ".0" if there's no "." to convert ELREVIA 3.5 to 3.5.0
			if (generation?.Contains(".") == false)
			{
				generation = generation + ".0";
			}

			if (Version.TryParse(generation, out var genVersion))
			{
				return new Version(Math.Max(genVersion.Major, 0), Math.Max(genVersion.Minor, 0), Math.Max(genVersion.Build, 0), Math.Max(genVersion.Revision, 0));
			}

			return new Version(0, 0, 0, 0);
		}

		/// <summary>
		/// Converts an ArtifactId to a string representation (used in GUI).
		/// </summary>
		/// <param name="id">The ArtifactId to convert.</param>
		/// <returns>The string representation of the ArtifactId.</returns>
		public static string GetKeyString(this ArtifactId<SetupKey, SetupVersion> id)
		{
			var key = id.Key;
			var result = new StringBuilder();
			result.Append(key.Product);

			// Only a bit value of 64 adds a marker; any other value adds nothing.
			if (key.Bit == 64)
			{
				result.Append(" 64");
			}

			var generationVersion = key.GenerationAsVersion();
			// Generations from 2020 on show the year only, e.g. "ELREVIA 2022". Older ones show
			// three parts, e.g. product ELREVIA, bit 64 and generation "3.5 SP18" give "ELREVIA
			// 64 3.5.18".
			if (generationVersion.Major >= 2020)
			{
				result.Append(' ').Append(generationVersion.Major);
			}
			else
			{
				result.Append(' ').Append(generationVersion.Major).Append('.').Append(Math.Max(generationVersion.Minor, 0));
				result.Append('.').Append(generationVersion.Build);
			}

			return result.ToString();
		}

		/// <summary>
		/// Converts an ArtifactId to a string representation (used in GUI).
		/// </summary>
		/// <param name="id">The ArtifactId to convert.</param>
		/// <returns>The string representation of the ArtifactId.</returns>
		public static string GetVersionString(this ArtifactId<SetupKey, SetupVersion> id)
		{
			var version = id.Version;
			var generationVersion = id.Key.GenerationAsVersion();
			var result = new StringBuilder();

			// The leading dot lets this follow the key string. For year generations, patch 2 with
			// hotfix 0 gives ".2", patch 2 with hotfix 1 gives ".2.1", and 0.0 gives nothing.
			// Older ones use patch*10 + hotfix%10, so 1.3 gives ".13".
			if (generationVersion.Major >= 2020)
			{
				if (version.Patch > 0 || version.Hotfix > 0)
				{
					result.Append('.').Append(version.Patch);
				}
				if (version.Hotfix > 0)
				{
					result.Append('.').Append(version.Hotfix);
				}
			}
			else
			{
				// Calculate update version
				var update = Math.Max(version.Patch, 0) * 10 + Math.Max(version.Hotfix, 0) % 10;
				result.Append('.').Append(update);
			}

			// A build of 0 or less is left out.
			if (version.Build > 0)
			{
				result.Append(" Build ").Append(version.Build);
			}

			if (!string.IsNullOrWhiteSpace(version.Annotation))
			{
				result.Append(' ').Append(version.Annotation);
			}

			return result.ToString();
		}

		/// <summary>
		/// Converts a SetupVersion to a Version.
		/// </summary>
		/// <param name="setupVersion">The SetupVersion to convert.</param>
		/// <returns>The converted Version.</returns>
		public static Version ToVersion(this SetupVersion setupVersion)
		{
			// Revision is always 0. A negative field makes the Version constructor throw.
			return new Version(setupVersion.Patch, setupVersion.Hotfix, setupVersion.Build, 0);
		}
	}
}
