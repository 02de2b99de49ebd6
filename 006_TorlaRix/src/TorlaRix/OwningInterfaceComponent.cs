namespace TorlaRix
{
	/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/OwningInterfaceComponent/Class[@name="OwningInterfaceComponent"]/*' />
	public class OwningInterfaceComponent : OwningComponent
	{
		#region construction

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/OwningInterfaceComponent/Construction/*' />
		internal OwningInterfaceComponent(string stCodeBase, string stAssemblyName)
				: base(stCodeBase, stAssemblyName)
		{
			//create always a new instance because the instance already added to the type-info-instance in the single plugin chache.
		}

		#endregion construction

		#region internal methods

		/// <summary>
		/// Returns the key to access the owning component in the single plugin cache.
		/// </summary>
		internal override string GetKey()
		{
			// The key depends only on the assembly name. Two interface components with the same
			// assembly name therefore share a key and replace each other in the cache's per-type
			// dictionary.
			return "[Interface] " + this.AssemblyName;
		}

		#endregion internal methods
	}
}
