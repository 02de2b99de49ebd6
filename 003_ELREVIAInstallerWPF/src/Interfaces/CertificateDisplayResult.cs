using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.Interfaces;

/// <summary>
/// What the package views show about a signature: ImageIndex names the <see cref="SignState"/> icon.
/// </summary>
public sealed class CertificateDisplayResult
{
    public string ImageIndex { get; init; }

    public string ToolTipText { get; init; }

    public string StateDescription { get; init; }

    public PackageSignature PackageSignature { get; init; }
}
