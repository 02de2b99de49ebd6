/*
 * Finds executable information for a path by asking providers in turn. Providers with an
 * Identifier come first, in sequence order, and the first non-null answer wins. Otherwise a
 * provider with a null Identifier acts as the fallback. Exceptions from any provider are
 * swallowed. The result is null when nothing matches.
 */
using System.Collections.Generic;
using System.Linq;
using ELREVIA.Installer.Customization;

namespace ELREVIA.Installer.Utils
{
	public static class ExecutableHandlerProviderExtensions
	{
		/// <summary>
		///  Retrieves the executable information based on the given path.
		/// </summary>
		/// <param name="providers"></param>
		/// <param name="path">The path to the executable.</param>
		public static IExecutableInformation GetExecutableInformation(this IEnumerable<IExecutableHandlerProvider> providers, string path)
		{
			if (providers == null)
			{
				return null;
			}

			var nonDefaultProviders = NonDefaultProviders(providers);
			// If several providers lack an Identifier, only the first is used as the fallback.
			var defaultProvider = providers.FirstOrDefault(p => p.Identifier is null);

			foreach (var provider in nonDefaultProviders)
			{
				try
				{
					var info = provider.GetExecutableInformation(path);
					if (info != null)
					{
						// A provider that throws or returns null is passed over, so a later
						// provider still gets its turn.
						return info;
					}
				}
				catch
				{
				}
			}

			try
			{
				return defaultProvider?.GetExecutableInformation(path);
			}
			catch
			{
				return null;
			}
		}

		static IEnumerable<IExecutableHandlerProvider> NonDefaultProviders(IEnumerable<IExecutableHandlerProvider> providers)
		{
			return providers.Where(p => p.Identifier is not null);
		}
	}
}
