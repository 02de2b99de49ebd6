/*
 * Picks, from a sequence of candidate versions, the lowest one that is not below the lower bound
 * fixed at construction. The bound also drives equality, hashing and the display text.
 */
using System;
using System.Collections.Generic;

namespace TorlaRix.Components
{
	/// <summary>
	/// Class that resolves to the oldest component after a version.
	/// </summary>
	[Serializable()]
	public class OldestAfterVersionConstraint : VersionConstraint
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="version"> Version </param>
		public OldestAfterVersionConstraint(Version version)
		{
			_version = version ?? throw new ArgumentNullException("version");
		}

		/// <summary>
		/// Returns the version.
		/// </summary>
		public Version Version
		{
			get { return _version; }
		}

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
				// The bound is inclusive. With bound 2.0 and candidates 3.0, 2.5, 1.0, the result
				// becomes 3.0 and then 2.5, and 1.0 is skipped. An empty sequence, or one with
				// only lower versions, yields null.
				if (_version.CompareTo(version) <= 0)
				{
					// A strict comparison means the first of equal minima is kept.
					if (versionResult == null || versionResult.CompareTo(version) > 0)
					{
						versionResult = version;
					}
				}
			}

			return versionResult;
		}

		/// <inheritdoc />
		public override string ToString()
		{
			return string.Format(ValreFen.Utilities.Resources.OldestAfterVersionConstraint, _version);
		}

		/// <inheritdoc />
		public override bool Equals(object obj)
		{
			if (GetType() != obj.GetType())
			{
				return false;
			}

			var other = (OldestAfterVersionConstraint)obj;

			// Equality and hashing use only the bound, so equal constraints share a hash code.
			return _version.Equals(other._version);
		}

		/// <inheritdoc />
		public override int GetHashCode()
		{
			return _version.GetHashCode();
		}

		private readonly Version _version;
	}
}
