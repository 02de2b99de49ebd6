/*
 * Exception for a plug-in, identified by Guid and Version, that is not present.
 * SinglePlugInCache.RemovePlugIn throws it when the name has no entry in the cache. The message is
 * not passed to a base constructor; it is built each time Message is read.
 */
namespace TorlaRix
{
	/// <include file='..\..\..\Common\Include\Classes\ComponentModelExceptions.xml' path='TorlaRix/ComponentManager/ControlPlugIns/PlugInDoesNotExistException/Class[@name="PlugInDoesNotExistException"]/*' />
	public class PlugInDoesNotExistException : ComponentManagerException
	{
		#region construction

		/// <include file='..\..\..\Common\Include\Classes\ComponentModelExceptions.xml' path='TorlaRix/ComponentManager/ControlPlugIns/PlugInDoesNotExistException/PublicConstructors/ConstructionForm1/*'  />
		public PlugInDoesNotExistException(PlugInName plugIn)
		{
			_plugIn = plugIn;
		}

		#endregion construction

		#region properties

		/// <include file='..\..\..\Common\Include\Classes\ComponentModelExceptions.xml' path='TorlaRix/ComponentManager/ControlPlugIns/PlugInDoesNotExistException/Properties/PlugIn/*'  />
		public PlugInName PlugIn
		{
			get
			{
				return _plugIn;
			}
		}

		/// <include file='..\..\..\Common\Include\Classes\ComponentModelExceptions.xml' path='TorlaRix/ComponentManager/ControlPlugIns/PlugInDoesNotExistException/Properties/Message/*'  />
		public override string Message
		{
			get
			{
				// The resource text is formatted with the PlugInName, whose ToString gives text
				// such as "Guid=... Version=1.0", so the placeholder receives both parts.
				return string.Format(ValreFen.Utilities.Resources.PlugInDoesNotExistException, _plugIn);
			}
		}

		#endregion properties

		#region data members

		private readonly PlugInName _plugIn;

		#endregion data members
	}
}
