/*
 * Picks the highest version from a candidate sequence with no bound. It holds no state, so all
 * instances of this exact type compare equal and share one constant hash code.
 */
using System;
using System.Collections.Generic;

namespace TorlaRix.Components
{
	/// <summary>
	/// Class that resolves to the newest component.
	/// </summary>
	[Serializable()]
	public class NewestVersionConstraint : VersionConstraint
	{
		/// <inheritdoc />
		public override Version FindVersionFast(IEnumerable<Version> versions)
		{
			if (versions == null)
			{
				throw new ArgumentNullException("versions");
			}

			Version versionResult = null;
			foreach (var version in versions)
			{
				// A strict comparison keeps the first of equal maxima. An empty sequence returns
				// null.
				if (versionResult == null || version.CompareTo(versionResult) > 0)
				{
					versionResult = version;
				}
			}

			return versionResult;
		}

		/// <inheritdoc />
		public override string ToString()
		{
			return ValreFen.Utilities.Resources.NewestVersionConstraint;
		}

		/// <inheritdoc />
		public override bool Equals(object obj)
		{
			return (GetType() == obj.GetType());
		}

		/// <inheritdoc />
		public override int GetHashCode()
		{
			// The hash is constant because Equals looks only at the runtime type.
			return 0x6B7;
		}
	}
}
