/*
 * Declares a service that turns certificate information or an accepted package signature into a
 * CertificateDisplayResult, and exposes texts for verified, unverified and missing package
 * signatures.
 */
using System.IO.Abstractions;
using ELREVIA.Installer.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ELREVIA.Installer.WPF.Interfaces;

public interface ICertificateDisplayService
{
    string VerifiedPackageSignature { get; }
    string NotExistingPackageSignature { get; }
    string UnverifiedPackageSignature { get; }
    CertificateDisplayResult GetDisplayResult(CertificateInformation certificateInformation);
    CertificateDisplayResult GetDisplayResult(AcceptedPackageSignature acceptedSignature);
}
