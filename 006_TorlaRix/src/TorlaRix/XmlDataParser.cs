/*
 * Collects license agreement resource entries from the LicenseAgreementResourceInfo children of
 * one element into a new list, in document order.
 */
using System.Collections.Generic;
using System.Xml;

namespace TorlaRix
{
	internal static class XmlDataParser
	{
		#region actions / properties

		/// <include file='..\..\ELREVIA.Consolidation.Entities\Scripts\XmlDataParser.xml' path='TorlaRix/XmlDataParser/ParseDependentLicenseAgreementResourceInfos/*' />
		public static IList<DependentLicenseAgreementResourceInfo> ParseDependentLicenseAgreementResourceInfos(XmlElement element)
		{
			List<DependentLicenseAgreementResourceInfo> licenseAgreementResourceInfos
				= new List<DependentLicenseAgreementResourceInfo>();
			// A null element is allowed and yields an empty list rather than an exception.
			if (element != null)
			{
				foreach (XmlNode childNode in element)
				{
					XmlElement childElement = childNode as XmlElement;
					// The null-conditional check skips text, comments and other non-element nodes,
					// as well as elements with other names.
					if (childElement?.Name == "LicenseAgreementResourceInfo")
					{
						string stAssemblyName = OptimizedXmlHelper.ReadStringAttribute(childElement, "AssemblyName");
						string stLicenseAgreementResourceName = OptimizedXmlHelper.ReadStringAttribute(childElement, "LicenseAgreementResourceName");
						// An entry that lacks either attribute, or has an empty value, is dropped
						// silently instead of producing a half-filled struct.
						if (!string.IsNullOrEmpty(stAssemblyName) && !string.IsNullOrEmpty(stLicenseAgreementResourceName))
						{
							var licenseAgreementResourceInfo = new DependentLicenseAgreementResourceInfo(stAssemblyName, stLicenseAgreementResourceName);
							licenseAgreementResourceInfos.Add(licenseAgreementResourceInfo);
						}
					}
				}
			}
			return licenseAgreementResourceInfos;
		}

        #endregion actions / properties
    }
}
