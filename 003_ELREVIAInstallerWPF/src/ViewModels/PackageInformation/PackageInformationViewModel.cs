/*
 * Backs a package information view. When activated with a PackageInformationParameter, it starts a
 * background task that loads three things in turn from the package database context: the add-on's
 * installation log, its license agreement and, for installations recent enough, its certificate
 * information. Each result is published through bindable properties, while LoadingDescription
 * names the current step and Initialized turns true once the sequence ends, whether or not it
 * succeeded. Each loader catches and logs its own errors; the log and license loaders substitute a
 * resource text. Standby later disposes the certificates held in the loaded certificate
 * information.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.ServicesLib;
using Deployment.Repository.Versioning;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.ViewModels.PackageInformation;

public class PackageInformationViewModel : ViewModelBase, IActivatable
{
    #region Constructors

    public PackageInformationViewModel(IPackageDBContext packageDbContext,
                                       ILogger<PackageInformationViewModel> logger,
                                       ILocalPackageHandler localPackageHandler) : base()
    {
        _packageDbContext = packageDbContext;
        _logger = logger;
        _localPackageHandler = localPackageHandler;
        // Minimum package manager version an installation must report before
        // ReadCertificateInformation queries certificate data; installations below it skip that
        // step entirely.
        _packageManagerCertificateVersion = new SemanticVersion("3.5.19.30"); 
    }

    #endregion

    #region Fields

    private readonly IPackageDBContext _packageDbContext;
    private readonly ILogger<PackageInformationViewModel> _logger;
    private readonly ILocalPackageHandler _localPackageHandler;

    private string _installationLog;
    private string _licenseAgreement;
    private CertificateInformation _certificateInformation;
    private bool _certificateSupported;
    private bool _initialized = false;
    private string _loadingDescription;
    private readonly SemanticVersion _packageManagerCertificateVersion;

    #endregion


    #region Properties

    /// <summary>
    /// Gets or sets the installation log.
    /// </summary>
    /// <value>
    /// The value of the Installation Log.
    /// </value>
    public string InstallationLog
    {
        get => _installationLog;
        set => SetProperty(ref _installationLog, value);
    }

    /// <summary>
    /// Gets or sets the license agreement.
    /// </summary>
    /// <value>
    /// The value of the License Agreement.
    /// </value>
    public string LicenseAgreement
    {
        get => _licenseAgreement;
        set => SetProperty(ref _licenseAgreement, value);
    }

    /// <summary>
    /// Gets or sets the certificate information.
    /// </summary>
    public CertificateInformation CertificateInformation
    {
        get => _certificateInformation;
        // Any assignment, even of null, marks the certificate as supported. Only
        // ReadCertificateInformation assigns it, and only after the version check, so
        // CertificateSupported stays false for older installations or when the query throws.
        set 
        {
            SetProperty(ref _certificateInformation, value);
            CertificateSupported = true;
        }
    }

    public bool CertificateSupported
    {
        get => _certificateSupported;
        set => SetProperty(ref _certificateSupported, value);
    }
    public bool Initialized
    {
        get => _initialized;
        set => SetProperty(ref _initialized, value);
    }

    public string LoadingDescription
    {
        get => _loadingDescription;
        set => SetProperty(ref _loadingDescription, value);
    }



    #endregion

    #region Methods

    #region Public Methods

    /// <summary>
    /// Loads the installation log and the license agreement asynchronous.
    /// </summary>
    /// <param name="parameter">The package information parameter.</param>
    public Task ActivateAsync(object parameter)
    {
        // Any other parameter type leaves every property, including Initialized, unchanged.
        if (parameter is PackageInformationParameter param)
        {
            LoadingDescription = Properties.Resources.LoadingDotDotDot;

            // The task is started but not awaited, so the returned task completes at once and
            // callers follow progress through LoadingDescription and Initialized; the property
            // setters below therefore run on a thread-pool thread.
            Task.Run(async () =>
            {
                try
                {
                    LoadingDescription = Properties.Resources.LoadingInstallationLog;
                    await ReadLogFile(param.Installation, param.AddOn.LocalKey);
                    LoadingDescription = Properties.Resources.LoadingLicenseAgreement;
                    await ReadLicenseAgreement(param.Installation, param.AddOn.LocalKey);
                    LoadingDescription= Properties.Resources.LoadingCertificateInformation;
                    await ReadCertificateInformation(param.Installation, param.AddOn);
                }
                catch
                {
                    // All catched in separate Methods
                }
                finally
                {
                    // Set in finally so the loading state ends even if a step throws past its own
                    // handler.
                    Initialized = true;
                }
            });
        }

        return Task.CompletedTask;
    }

    private async Task ReadCertificateInformation(Installation installation, AddOn addOn)
    {
        try
        {
            SemanticVersion installationVersion = installation.Info.GetPackageManagerVersion();
            if(installationVersion >= _packageManagerCertificateVersion)
            {
                // The package key Id is forced non-null with ! and .Value; a missing Id throws, is
                // logged below and leaves CertificateInformation unassigned.
                CertificateInformation = await _packageDbContext.GetCertificateInformation(installation, addOn.Package.Key.Id!.Value, addOn.Package.Version.ToVersion(), addOn.LocalKey, _localPackageHandler);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Could not read certificate information in installation '{installation.InstallationName}' for add-on {addOn.Name}");
        }
    }

    /// <summary>
    /// Reads the license agreement.
    /// </summary>
    /// <param name="Installation">The installation.</param>
    /// <param name="addOnLocalKey">The add-on local key.</param>  
    private async Task ReadLicenseAgreement(Installation Installation, long addOnLocalKey)
    {
        try
        {
            LicenseAgreement = await _packageDbContext.GetLicenseAgreement(Installation, addOnLocalKey, _localPackageHandler);
            // A null or empty result gets the not-found text, while an exception gets a separate
            // error text, so a missing agreement and a failed read show different messages.
            if (string.IsNullOrEmpty(LicenseAgreement))
            {
                LicenseAgreement = Properties.Resources.LicenseAgreementNotFound;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Could not read license agreement in installation '{Installation.InstallationName}' for add-on {addOnLocalKey}");
            LicenseAgreement = Properties.Resources.Error_LicenseAgreementNotFound;
        }
    }

    /// <summary>
    /// Reads the log file of an installation.
    /// </summary>
    /// <param name="Installation">The installation.</param>
    /// <param name="addOnLocalKey">The add-on local key.</param>
    private async Task ReadLogFile(Installation Installation, long addOnLocalKey)
    {
        try
        {
            string logFile = _packageDbContext.GetLogfile(Installation, addOnLocalKey);
            // When the file is absent nothing is read, and the check below supplies the not-found
            // text if the property is still empty.
            if (System.IO.File.Exists(logFile))
            {
                InstallationLog = await System.IO.File.ReadAllTextAsync(logFile);
            }

            // Tests the property rather than the read result, so an existing but empty file also
            // yields the not-found text.
            if (string.IsNullOrEmpty(InstallationLog))
            {
                InstallationLog = Properties.Resources.InstallationLogNotFound;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Could not read installation log file in installation '{Installation.InstallationName}' for add-on {addOnLocalKey}");
            InstallationLog = Properties.Resources.Error_InstallationLog;
        }
    }

    /// <summary>
    /// Disposes each certificate in the chain and the TSACertificate of the last loaded certificate
    /// information; the null-conditional checks skip a missing object, chain or TSACertificate, and
    /// a failure while disposing is swallowed so Standby itself never throws.
    /// </summary>
    public void Standby()
    {
        try
        {
            // Ensure certificate resources gets disposed after closing dialogs
            if (_certificateInformation?.Chain != null)
            {
                foreach(var chainCert in _certificateInformation.Chain)
                {
                    chainCert.Dispose();
                }
            }
            _certificateInformation?.TSACertificate?.Dispose();
        }
        // Don't care if something fails here
        catch { }
    }

    #endregion

    #endregion
}
