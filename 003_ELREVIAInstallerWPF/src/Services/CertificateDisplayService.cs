/*
 * Turns a package's signature data into what the UI shows: an image key, a state text, a tooltip
 * and a PackageSignature for the details view. The signature data is either live
 * CertificateInformation or a stored AcceptedPackageSignature. Both GetDisplayResult overloads
 * reduce their input to a Good, Warn or Bad state and build the signature object. Result then
 * picks the matching resource text for that state. When a certificate is present, Result adds the
 * certificate's simple name to the tooltip.
 */
using System.Security.Cryptography.X509Certificates;
using Deployment.Repository.Package;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Interfaces;

namespace ELREVIA.Installer.WPF.Services;

/// <summary>
/// A verified signature without expired, self-signed or untrusted certificates is good, any other
/// signature a warning, a missing one bad.
/// </summary>
public sealed class CertificateDisplayService : ICertificateDisplayService
{
    public string VerifiedPackageSignature => Resources.VerifiedPackageSignature;

    public string NotExistingPackageSignature => Resources.NotExistingPackageSignature;

    public string UnverifiedPackageSignature => Resources.UnverifiedPackageSignature;

    public CertificateDisplayResult GetDisplayResult(CertificateInformation certificateInformation)
    {
        // A null argument and a missing certificate both count as no signature, so the result
        // carries neither a certificate nor a PackageSignature.
        if (certificateInformation?.Certificate == null)
        {
            return Result(SignState.Bad, null, null);
        }

        var state = certificateInformation.VerificationState;
        // Good needs the Verified flag and none of the three problem flags. For example,
        // Verified|Expired gives Warn, and so does a state without Verified even when no problem
        // flag is set.
        var good = state.HasFlag(SignatureVerificationStates.Verified)
                   && !state.HasFlag(SignatureVerificationStates.Expired)
                   && !state.HasFlag(SignatureVerificationStates.SelfSigned)
                   && !state.HasFlag(SignatureVerificationStates.IssuerUntrusted);
        // An empty chain falls back to a one-element collection holding only the signing
        // certificate, so the Certificates list has at least that entry.
        var certificates = certificateInformation.Chain.Count > 0
            ? certificateInformation.Chain
            : new X509Certificate2Collection(certificateInformation.Certificate);
        var signature = new PackageSignature
        {
            PackageId = certificateInformation.Id,
            State = state,
            Certificates = certificates,
            TSACertificate = certificateInformation.TSACertificate,
            TimeStampUtc = certificateInformation.TSATimestamp.ToUniversalTime()
        };

        return Result(good ? SignState.Good : SignState.Warn, certificateInformation.Certificate, signature);
    }

    public CertificateDisplayResult GetDisplayResult(AcceptedPackageSignature acceptedSignature)
    {
        if (acceptedSignature?.Certificate == null)
        {
            return Result(SignState.Bad, null, null);
        }

        // The stored certificate is raw data and is loaded here. It comes without a chain, so the
        // PackageSignature lists only this certificate.
        var certificate = X509CertificateLoader.LoadCertificate(acceptedSignature.Certificate);
        // IsVerified is compared with true, so a null value counts as not verified and leads to
        // Warn.
        var good = acceptedSignature.IsVerified == true && !acceptedSignature.Expired
                   && !acceptedSignature.SelfSigned && !acceptedSignature.Untrusted;
        var signature = new PackageSignature
        {
            PackageId = acceptedSignature.Id,
            Certificates = new X509Certificate2Collection(certificate),
            TSACertificate = acceptedSignature.TSACertificate == null ? null : X509CertificateLoader.LoadCertificate(acceptedSignature.TSACertificate),
            TimeStampUtc = acceptedSignature.TSATimestamp.ToUniversalTime()
        };

        return Result(good ? SignState.Good : SignState.Warn, certificate, signature);
    }

    private CertificateDisplayResult Result(SignState signState, X509Certificate2 certificate, PackageSignature signature)
    {
        // Any state other than Good and Warn, which here means Bad, maps to the missing-signature
        // text.
        var description = signState switch
        {
            SignState.Good => VerifiedPackageSignature,
            SignState.Warn => UnverifiedPackageSignature,
            _ => NotExistingPackageSignature
        };

        return new CertificateDisplayResult
        {
            ImageIndex = signState.ToString(),
            StateDescription = description,
            ToolTipText = certificate == null
                ? description
                : $"{description}{Environment.NewLine}{certificate.GetNameInfo(X509NameType.SimpleName, false)}",
            PackageSignature = signature
        };
    }
}
