/*
 * Parses one PlugIn XML element into the plug-in's name, title, code base, optional processor
 * architecture and the TypeInformation entries of its Type children. Each TypeInformation is given
 * a back reference to this object and the plug-in's assembly name, so its owner can later report
 * this plug-in's name. SinglePlugInCache creates these objects during Load and indexes them by
 * name, type Guid and interface name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

namespace TorlaRix
{
	/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/PlugInInformation/Construction/Class[@name=" PlugInInformation"]/*' />
	public class PlugInInformation
	{
		#region construction

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/PlugInInformation/Construction/Signature/*' />
		internal PlugInInformation(XmlElement element)
		{
			if (element == null) { throw new ArgumentNullException("element"); }

			string stAssemblyName = OptimizedXmlHelper.ReadStringAttribute(element, "AssemblyName");
			// CodeBase is assigned before the child loop because each OwningPlugInComponent passes
			// it to OwningComponent, which throws ArgumentNullException on null.
			this.CodeBase = OptimizedXmlHelper.ReadStringAttribute(element, "CodeBase");
			string stProcessorArchitecture = OptimizedXmlHelper.ReadStringAttribute(element, "ProcessorArchitecture");
			// A missing or empty attribute leaves the property null; any other text must match a
			// ProcessorArchitecture member name, or Enum.Parse throws.
			this.ProcessorArchitecture = string.IsNullOrEmpty(stProcessorArchitecture)? null :
				((ProcessorArchitecture)Enum.Parse(typeof(ProcessorArchitecture), stProcessorArchitecture));
			// The GUID and Version attributes must be parseable, because the Guid and Version
			// constructors throw on malformed text and one bad element then aborts the whole
			// parse.
			this.Name = new PlugInName(
					new Guid(OptimizedXmlHelper.ReadStringAttribute(element, "GUID")),
					new Version(OptimizedXmlHelper.ReadStringAttribute(element, "Version")));
			this.Title = OptimizedXmlHelper.ReadStringAttribute(element, "Title");

			List<string> licenceProtectionDatas = new List<string>();
			List<string> alternativeLicenceProtectionDatas = new List<string>();
			// Only element children are examined; text, comments and element names other than the
			// three below are skipped, and Type children keep document order.
			foreach (XmlNode childNode in element)
			{
				XmlElement childElement = childNode as XmlElement;
				if (childElement != null)
				{
					if (childElement.Name == "Type")
					{
						TypeInformation typeInfo = new TypeInformation(childElement, this, stAssemblyName);
						_typeInfos.Add(typeInfo);
					} 
					else if (childElement.Name == "LicenseProtectionData")
					{
						licenceProtectionDatas.Add(childElement.InnerText);
					} 
					else if (childElement.Name == "AlternativeLicenseProtectionData")
					{
						alternativeLicenceProtectionDatas.Add(childElement.InnerText);
					}
				}
			}
		}

        #endregion construction

        #region actions / properties

        /// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/PlugInInformation/PublicProperties/File/*' />
        public PlugInName Name { get; }

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/PlugInInformation/PublicProperties/TypeInformation/*' />
		public IEnumerable<TypeInformation> TypeInfosFast
		{
			get
			{
				return _typeInfos;
			}
		}

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/PlugInInformation/PublicProperties/Title/*' />
		public string Title { get; }

		#endregion actions / properties

		#region internal methods

		/// <summary>
		/// SinglePlugInCache.AddPlugIn reads this map to extend its interface-to-assembly map; the
		/// constructor adds no entries to it.
		/// </summary>
		internal IDictionary<string, string> InterfaceToAssemblyName
		{
			get { return _interfaceToAssembly; }
		}

		internal string CodeBase { get; set; }

		internal ProcessorArchitecture? ProcessorArchitecture { get;  }

        #endregion internal methods

        #region data members

        private readonly IList<TypeInformation> _typeInfos = new List<TypeInformation>();
		private readonly Dictionary<string, string> _interfaceToAssembly = new Dictionary<string, string>();
		
        #endregion data members
	}
}
