namespace TorlaRix
{
	/// <summary>
	/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/OwningPlugInComponent/Class[@name="OwningPlugInComponent"]/*' />
	/// </summary>
	public class OwningPlugInComponent : OwningComponent
	{
		#region construction

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/OwningPlugInComponent/construction/*' />
		internal OwningPlugInComponent(PlugInInformation plugInInfo, string stAssemblyName)
				: base(plugInInfo.CodeBase, stAssemblyName)
		{
			// plugInInfo must be non-null. The base call already reads its CodeBase, so a null
			// fails there with a NullReferenceException.
			_plugInInfo = plugInInfo;
			//create always a new instance because the instance already added to the type-info-instance in the single plugin chache.
		}

		#endregion construction

		#region actions / properties

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/OwningPlugInComponent/properties/*' />
		public PlugInName PlugInName
		{
			get
			{
				return _plugInInfo.Name;
			}
		}

		#endregion actions / properties

		#region internal methods

		/// <summary>
		/// Returns the key to access the owning component in the single plugin cache.
		/// </summary>
		internal override string GetKey()
		{
			// Example key: "[PlugIn] Guid=<guid> Version=1.2". Because the version is part of the
			// key, different versions of one plug-in keep separate entries.
			return "[PlugIn] " + this.PlugInName.ToString();
		}

		#endregion internal methods

		#region data members

		private readonly PlugInInformation _plugInInfo;

		#endregion data members
	}
}
