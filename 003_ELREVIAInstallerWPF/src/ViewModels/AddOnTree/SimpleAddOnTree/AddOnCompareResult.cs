/*
 * Pairs two ITreeViewData values as one comparison result; both stay null until assigned.
 */
using System.Diagnostics.CodeAnalysis;
using ELREVIA.Installer.WPF.Interfaces.AddOnTree;

namespace ELREVIA.Installer.WPF.ViewModels.AddOnTree.SimpleAddOnTree;

[ExcludeFromCodeCoverage]
public class AddOnCompareResult
{
    public ITreeViewData List1 { get; set; }
    public ITreeViewData List2 { get; set; }
}
