/*
 * Immutable pair of an assembly name and the name of a license agreement resource in it.
 * XmlDataParser creates one for each LicenseAgreementResourceInfo element whose two attributes are
 * both non-empty. Because this is a struct, a default instance has both properties null.
 */
namespace TorlaRix
{
	/// <include file='..\..\ELREVIA.Consolidation.Entities\Scripts\ComponentModelLicenseDoc.xml' path='TorlaRix/DependentLicenseAgreementResourceInfo/Class[@name="DependentLicenseAgreementResourceInfo"]/*' />
	public struct DependentLicenseAgreementResourceInfo
	{
		#region construction

		/// <include file='..\..\ELREVIA.Consolidation.Entities\Scripts\ComponentModelLicenseDoc.xml' path='TorlaRix/DependentLicenseAgreementResourceInfo/Construction/Signature/*' />
		internal DependentLicenseAgreementResourceInfo(string assemblyName, string licenseAgreementResourceName)
		{
			// The internal constructor stores both strings unchecked, so callers must reject empty
			// values first, as XmlDataParser does.
			_assemblyName = assemblyName;
			_licenseAgreementResourceName = licenseAgreementResourceName;
		}

		#endregion construction

		#region actions / properties

		/// <include file='..\..\ELREVIA.Consolidation.Entities\Scripts\ComponentModelLicenseDoc.xml' path='TorlaRix/DependentLicenseAgreementResourceInfo/Properties/LicenseAgreementResourceName/*' />
		public string LicenseAgreementResourceName
		{
			get
			{
				return _licenseAgreementResourceName;
			}
		}

		/// <include file='..\..\ELREVIA.Consolidation.Entities\Scripts\ComponentModelLicenseDoc.xml' path='TorlaRix/DependentLicenseAgreementResourceInfo/Properties/AssemblyName/*' />
		public string AssemblyName
		{
			get
			{
				return _assemblyName;
			}
		}

		#endregion actions / properties

		#region data members

		readonly string _assemblyName;
		readonly string _licenseAgreementResourceName;

		#endregion data members
	}
}
