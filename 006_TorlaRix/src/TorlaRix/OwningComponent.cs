using System;

namespace TorlaRix
{
	/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/OwningComponent/Class[@name="OwningComponent"]/*' />
	public abstract class OwningComponent
	{
		#region construction

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/OwningComponent/construction/*' />
		protected OwningComponent(string stCodeBase, string stAssemblyName)
		{
			// Both arguments must be non-null, but empty strings pass. Derived constructor bodies
			// run only after these checks.
			if (stCodeBase == null)
			{
				throw new ArgumentNullException("stCodeBase");
			}
			if (stAssemblyName == null)
			{
				throw new ArgumentNullException("stAssemblyName");
			}
			// AssemblyName is get-only, so it stays fixed for the lifetime of the instance.
			this.AssemblyName = stAssemblyName;
		}

		#endregion construction

		#region actions / properties

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/OwningComponent/AssemblyName/*' />
		public string AssemblyName { get; }

        #endregion actions / properties

        #region internal methods

        /// <summary>
        /// Returns the key to access the owning component in the single plugin cache.
        /// </summary>
        internal abstract string GetKey();

		#endregion internal methods
	}
}
