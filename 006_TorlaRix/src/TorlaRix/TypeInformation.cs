/*
 * Describes one type by its Guid, the names of the interfaces it implements and the component that
 * owns it. The private constructor reads GUID and ItfTypes, and the two internal forms then choose
 * the owner. A type built inside a PlugIn element gets a plug-in owner. A top-level Type element
 * gets an interface owner built from the element's own CodeBase and AssemblyName attributes.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace TorlaRix
{
	/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/TypeInformation/Class[@name="TypeInformation"]/*' />
	public class TypeInformation
	{
		#region construction

		private TypeInformation(XmlElement element, bool bInterfaceComponent)
		{
			#region parameter checks

			if (element == null)
			{
				throw new ArgumentNullException("element");
			}
			#endregion parameter checks

			// When this is false, OwningComponent stays null until the plug-in constructor body
			// assigns it right after this constructor returns.
			if (bInterfaceComponent)
			{
				string stCodeBase = OptimizedXmlHelper.ReadStringAttribute(element, "CodeBase");
				string stAssemblyName = OptimizedXmlHelper.ReadStringAttribute(element, "AssemblyName");
				// OwningComponent throws ArgumentNullException if either attribute value comes
				// back null.
				this.OwningComponent = new OwningInterfaceComponent(stCodeBase, stAssemblyName);
			}
			// A malformed GUID attribute makes the Guid constructor throw, which aborts the
			// caller's parse.
			_typeGuid = new Guid(OptimizedXmlHelper.ReadStringAttribute(element, "GUID"));
			_itfTypes.AddRange(OptimizedXmlHelper.ReadStringListAttribute(element, "ItfTypes"));
		}

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/TypeInformation/Construction/Form1/*' />
		internal TypeInformation(XmlElement element, PlugInInformation plugInInfo, string stAssemblyName)
				: this(element, false)
		{
			this.OwningComponent = new OwningPlugInComponent(plugInInfo, stAssemblyName);
		}

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/TypeInformation/Construction/Form2/*' />
		internal TypeInformation(XmlElement element)
				: this(element, true)
		{ }

        #endregion construction

        #region actions / properties

        /// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/TypeInformation/PublicProperties/TypeGuid/*' />
        public Guid TypeGuid
		{
			get
			{
				return _typeGuid;
			}
		}

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/TypeInformation/PublicMethods/ItfTypes/*' />
		public IEnumerable<string> ItfTypesFast
		{
			get
			{
				return _itfTypes;
			}
		}

		/// <summary>
		/// The single plug in where the type is located in.
		/// </summary>
		public OwningComponent OwningComponent { get; internal set; }

        #endregion actions / properties

        #region data members

		private readonly List<string> _itfTypes = new List<string>();
		/// <summary>
		/// The field is not readonly, but it is set only during construction, so the type Guid used
		/// as a cache key stays fixed afterwards.
		/// </summary>
		private Guid _typeGuid;

		#endregion data members
	}
}
