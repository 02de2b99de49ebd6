using System;

namespace TorlaRix
{
    static class AssemblyLoader
	{
		#region internal methods

		/// <include file='..\..\Common\Include\Classes\ComponentModelPlugInDoc.xml' path='TorlaRix/AssemblyLoader/NormalizeCodeBase/*' />
		internal static string NormalizeCodeBase(string stCodeBase)
		{
			//no surrounding file:/// must be visible.
			if (stCodeBase.StartsWith("file:///"))
			{
				Uri uri = new Uri(stCodeBase);
				stCodeBase = uri.LocalPath;
			}

			//Remove leading and trailing whitespace.
			stCodeBase = stCodeBase.Trim();

			//Convert to lowercase.
			stCodeBase = stCodeBase.ToLowerInvariant();

			//All slashes must be changed
			stCodeBase = stCodeBase.Replace('/', '\\');

			// Example: " C:/Plug Ins/A.DLL " returns "c:\plug ins\a.dll".
			return stCodeBase;
		}

        #endregion internal methods
    }
}
