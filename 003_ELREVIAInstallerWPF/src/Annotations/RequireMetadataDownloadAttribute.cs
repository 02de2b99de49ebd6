namespace ELREVIA.Installer.WPF.Annotations;

/// <summary>
/// Marks a parameter or return value that must be a metadata download of the package, e.g. from
/// GetMetadataDownload; the marker only documents that contract.
/// </summary>
[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
public sealed class RequireMetadataDownloadAttribute : Attribute
{
}
