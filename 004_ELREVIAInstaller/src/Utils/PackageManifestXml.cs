/*
 * Element names for a package manifest, plus helpers that walk Package, then Components, then each
 * Component. A missing document or element along that path gives an empty sequence, not null.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using System.Linq;

namespace ELREVIA.Installer.Utils
{
	public static class PackageManifestXml
	{
		public const string Component = "Component";
		public const string Components = "Components";
		public const string Item = "Item";
		public const string Items = "Items";
		public const string Package = "Package";
		public const string PlugInItem = "PlugIn";
		public const string VisualizationExtensions = "VisualizationExtensions";
		public const string VisualizationStyle = "VisualizationStyle";

		public static IEnumerable<XElement> GetAllComponentElements(this XDocument manifestXml)
		{
			return manifestXml?.Element(Package)?.Element(Components)?.Elements(Component) ?? Enumerable.Empty<XElement>();
		}

		public static IEnumerable<XElement> GetAllItemElements(this XDocument xmlManifest, string itemName = null)
		{
			var elements = xmlManifest != null ? GetAllComponentElements(xmlManifest)?.Elements(Items) : null;

			// With an itemName such as "PlugIn", only children of each Items element with that
			// name are returned; with null, all of their child elements are.
			var itemElements = itemName is not null ? elements?.Elements(itemName) : elements?.Elements();

			return itemElements ?? Enumerable.Empty<XElement>();
		}
	}
}
