using System;
using System.Security.Cryptography.X509Certificates;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>
/// Represents a certificate object with an additional title.
/// </summary>
public sealed class CertificateViewModel : X509Certificate2
{
    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="CertificateViewModel"/> class.
    /// </summary>
    /// <param name="certificate">The Certificate.</param>
    public CertificateViewModel(X509Certificate2 certificate) : base(certificate)
    {
        // The single-argument form is used for the signing certificate and has no timestamp.
        Title = Resources.SignInfo_CertTitle;
        TimeStamp = null;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CertificateViewModel"/> class.
    /// </summary>
    /// <param name="certificate">The certificate.</param>
    /// <param name="timestamp">The timestamp.</param>
    public CertificateViewModel(X509Certificate2 certificate, DateTime timestamp) : base(certificate)
    {
        Title = Resources.SignInfo_TSACertTitle;
        // The time is formatted with the current culture, so the displayed text depends on the
        // user's locale.
        TimeStamp = timestamp.ToString();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets the certificate title.
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// Gets the timestamp (if present).
    /// </summary>
    public string? TimeStamp { get; }

    #endregion
}
