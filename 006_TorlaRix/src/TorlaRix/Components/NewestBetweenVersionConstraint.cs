using System;
using System.Collections.Generic;

namespace TorlaRix.Components
{
	/// <summary>
	/// Class that resolves to the newest component between versions.
	/// </summary>
	[Serializable()]
	public class NewestBetweenVersionConstraint : VersionConstraint
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="fromVersion"> First version </param>
		/// <param name="toVersion"> Last version  </param>
		public NewestBetweenVersionConstraint(Version fromVersion, Version toVersion)
		{
			// Both bounds are required. They are not checked against each other.
			_fromVersion = fromVersion ?? throw new ArgumentNullException("fromVersion");
			_toVersion = toVersion ?? throw new ArgumentNullException("toVersion");
		}

		/// <summary>
		/// Returns the first version.
		/// </summary>
		public Version FromVersion
		{
			get { return _fromVersion; }
		}

		/// <summary>
		/// Returns the last version.
		/// </summary>
		public Version ToVersion
		{
			get { return _toVersion; }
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
				// Both bounds are inclusive. If fromVersion is above toVersion, nothing matches
				// and the result is null. For example, 1.0 to 2.0 over 0.9, 1.5, 2.0 and 2.1 picks
				// 2.0.
				if (_fromVersion.CompareTo(version) <= 0 && version.CompareTo(_toVersion) <= 0)
				{
					// Strict less-than keeps the first of equal versions.
					if (versionResult == null || versionResult.CompareTo(version) < 0)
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
			return string.Format(ValreFen.Utilities.Resources.NewestBetweenVersionConstraint, _fromVersion, _toVersion);
		}

		/// <inheritdoc />
		public override bool Equals(object obj)
		{
			if (GetType() != obj.GetType())
			{
				return false;
			}

			var other = (NewestBetweenVersionConstraint)obj;

			return _fromVersion.Equals(other._fromVersion) && _toVersion.Equals(other._toVersion);
		}

		/// <inheritdoc />
		public override int GetHashCode()
		{
			// XOR makes swapped bounds hash alike, and equal bounds hash to 0. Equals still tells
			// them apart.
			return _fromVersion.GetHashCode() ^ _toVersion.GetHashCode();
		}

		private readonly Version _fromVersion;
		private readonly Version _toVersion;
	}
}
