/*
 * A plug-in's identity, made of a Guid and a Version and compared by value. This lets it serve as
 * a dictionary key in SinglePlugInCache and be carried by PlugInDoesNotExistException.
 */
using System;

namespace TorlaRix
{
	/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/PlugInName/Construction/Class[@name="PlugInName"]/*' />
	public class PlugInName
	{
		#region construction

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/PlugInName/Construction/Signature/*' />
		public PlugInName(Guid guid, Version version)
		{
			#region parameter checks

			// Only the version is checked: a Guid is a struct and cannot be null, and Guid.Empty
			// is accepted.
			if (version == null)
			{
				throw new ArgumentNullException("version");
			}
			#endregion parameter checks

			_guid = guid;
			_version = version;

		}

		#endregion construction

		#region actions / properties

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/PlugInName/Properties/GUID/*' />
		public Guid Guid
		{
			get
			{
				return _guid;
			}
		}

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/PlugInName/Properties/Version/*' />
		public Version Version
		{
			get
			{
				return _version;
			}
		}

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/PlugInName/Overrides/Equals/*' />
		public override bool Equals(object obj)
		{
			// The exact runtime type must match, so a subclass instance never equals a plain
			// PlugInName even when its fields are equal.
			if (obj == null || obj.GetType() != this.GetType()) { return false; }
			PlugInName other = (PlugInName)obj;
			// Version's == operator compares component values, so two separately built 1.2
			// versions are equal.
			return (other._guid == _guid && other._version == _version);
		}

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/PlugInName/Overrides/GetHashCode/*' />
		public override int GetHashCode()
		{
			// Equal Guid and Version pairs give equal hashes, which keeps this consistent with
			// Equals for dictionary use.
			return _guid.GetHashCode() ^ _version.GetHashCode();
		}

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/PlugInName/Overrides/ToString/*' />
		public override string ToString()
		{
			// For a version built from "2.1" the text ends in "Version=2.1".
			// OwningPlugInComponent.GetKey embeds this string in its cache key.
			return string.Format("Guid={0} Version={1}", _guid.ToString(), _version.ToString());
		}

        #endregion actions / properties
        #region data members

        private readonly Guid _guid;
		private readonly Version _version;

		#endregion data members
	}
}
