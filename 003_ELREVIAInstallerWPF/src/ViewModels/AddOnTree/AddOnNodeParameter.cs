/*
 * Carries the values describing one add-on tree node: its package identity, version, tags and
 * display styling. All are set once through init accessors and are read-only afterwards.
 */
using System.Collections.Generic;
using System.Windows.Media;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Interfaces.AddOnTree;

namespace ELREVIA.Installer.WPF.ViewModels.AddOnTree;

public class AddOnNodeParameter
{
	/// <summary>
	/// Not stored: read from PackageInfo on each access, and null when PackageInfo was never set.
	/// </summary>
	public PackageKey Key => PackageInfo?.Key;
	public string Name { get; init; }
	public SemanticVersion Version { get; init; }
	public bool DisplayVersion { get; init; }
	public ICollection<string> Tags { get; init; }
	public PackageInfo PackageInfo { get; init; }
	public bool IsVersionFromConfig { get; init; }
	public SolidColorBrush Foreground { get; init; }
	public bool IsBold { get; init; }
	public SolidColorBrush Background { get; init; }
	public bool AreWarningsVisible { get; init; }
}
