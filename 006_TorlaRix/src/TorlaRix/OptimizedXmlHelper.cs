using System;
using System.Collections.Generic;
using System.Xml;

namespace TorlaRix
{
	/// <summary>
	/// Reads attributes of the plug-in cache and profile XML without XPath.
	/// </summary>
	internal static class OptimizedXmlHelper
	{
		private static readonly char[] LIST_SEPARATORS = { ';' };

		/// <summary>
		/// Returns the value of the attribute, or null if the element has no such attribute.
		/// </summary>
		internal static string ReadStringAttribute(XmlElement element, string stName)
		{
			if (element == null)
			{
				throw new ArgumentNullException("element");
			}
			return element.GetAttributeNode(stName)?.Value;
		}

		/// <summary>
		/// Returns the ';'-separated entries of the attribute; none if the attribute is missing.
		/// </summary>
		internal static IEnumerable<string> ReadStringListAttribute(XmlElement element, string stName)
		{
			string stValue = ReadStringAttribute(element, stName);
			if (string.IsNullOrEmpty(stValue))
			{
				return Array.Empty<string>();
			}
			return stValue.Split(LIST_SEPARATORS, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		}
	}
}
