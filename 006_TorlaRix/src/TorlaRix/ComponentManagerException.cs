using System;

namespace TorlaRix
{
	/// <include file='..\..\..\Common\Include\Classes\ComponentModelExceptions.xml' path='TorlaRix/ComponentManager/ControlPlugIns/ComponentManagerException/Class[@name="ComponentManagerException"]/*' />
	public abstract class ComponentManagerException : System.ApplicationException
	{
		#region construction

		/// <include file='..\..\..\Common\Include\Classes\ComponentModelExceptions.xml' path='TorlaRix/ComponentManager/ControlPlugIns/ComponentManagerException/Class[@name="ComponentManagerException"]/PublicConstructors/*'  />
		protected ComponentManagerException()
		{ }

        #endregion construction
    }
}
