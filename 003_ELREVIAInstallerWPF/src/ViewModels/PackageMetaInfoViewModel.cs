/*
 * Gathers what a package details view shows: the package, its signature state and certificate
 * list, license texts, notes links and flags. SetDisplayData is the one path that fills the
 * signature icon, tool tip, state text and certificates from a certificate display result.
 */
using System.Collections.Generic;

using AP.ComponentModel;

using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Interfaces;

namespace ELREVIA.Installer.WPF.ViewModels;

public sealed class PackageMetaInfoViewModel
{
    public PackageInfo Package { get; }
    public IList<CertificateViewModel> Certificates { get; } = new List<CertificateViewModel>();

    public PackageMetaInfoViewModel(PackageInfo package) => Package = package;

    public void SetDisplayData(CertificateDisplayResult certificateDisplayResult)
    {
        SignatureIcon = certificateDisplayResult.ImageIndex;
        SignatureToolTipText = certificateDisplayResult.ToolTipText;
        StateDescription = certificateDisplayResult.StateDescription;

        SetPackageSignature(certificateDisplayResult.PackageSignature);
    }

    /// <summary>
    /// Rebuilds the list on each call: it is cleared first, then gets one entry per signer
    /// certificate, then the timestamp authority certificate with its UTC timestamp last. A null
    /// signature leaves the list empty.
    /// </summary>
    private void SetPackageSignature(PackageSignature packageSignature)
    {
        Certificates.Clear();
        if (packageSignature?.Certificates != null)
        {
            foreach (var certificate in packageSignature.Certificates)
            {
                Certificates.Add(new CertificateViewModel(certificate));
            }
        }

        if (packageSignature?.TSACertificate != null)
        {
            Certificates.Add(new CertificateViewModel(packageSignature.TSACertificate, packageSignature.TimeStampUtc));
        }
    }

    public string PackageName { get; init; }

    public string HtmlLicenseInformationString { get; set; }

    public string SignatureToolTipText { get; private set; }
    public string SignatureIcon { get; set; }

    public string StateDescription { get; private set; }

    public string TeaserNotesUri { get; set; }

    /// <summary>
    /// Derived from ReleaseNotesUri, so a null, empty or whitespace URI makes it false.
    /// </summary>
    public bool HasReleaseNotes =>  !string.IsNullOrWhiteSpace(ReleaseNotesUri);
    public string ReleaseNotesUri { get; internal set; }

    public bool HasThirdPartyLicenses { get; set; }
    public string ThirdPartyLicensesHtml { get; set; }
    public bool Security { get; set; }
    public bool CodeChanging { get; set; }
    public bool PreRelease { get; set; }
}
