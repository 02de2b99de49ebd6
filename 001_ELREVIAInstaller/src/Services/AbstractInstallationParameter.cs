using System;
using System.Diagnostics.CodeAnalysis;
using ELREVIA.Installer.Models;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Common installation settings. Silent mode and its destination folder can only be set
    /// together, through SetSilentInstall.
    /// </summary>
    public abstract class AbstractInstallationParameter
    {
        private Architecture _architecture = Architecture.x64;
        private string _installationName;
        /// <summary>
        /// Gets or sets the channel to be used for AddOns or <see langword="null"/> if the primary channel should be used.        
        /// </summary>
        public string AddOnChannel { get; set; }

        /// <summary>
        /// Gets or sets the channel to be used for setups or <see langword="null"/> if the primary channel should be used.        
        /// </summary>
        public string SetupChannel { get; set; }

        /// <summary>
        /// Gets the directory to put the downloaded files to.<br/>
        /// This is only used for silent installation.
        /// </summary>
        public string DestinationFolder { get; private set; }

        /// <summary>
        /// Gets whether the application is being silently installed in background or not.
        /// </summary>
        public bool Silent { get; private set; }

        /// <summary>
        /// Gets or sets optional command line parameters for the installed application.
        /// </summary>
        public string StartArgs { get; set; }

        /// <summary>
        /// Gets or sets the update mode used for downloading.
        /// </summary>
        public Models.UpdateMode.Mode UpdateMode { get; set; }

        /// <summary>
        /// Indicates if the newest compatible node versions should be used if those differ from the versions in the channel.
        /// </summary>
        public bool UseNewestCompatibleVersions { get; set; }

        public IProductId Version { get; set; }

        /// <summary>
        /// Gets or sets the architectures the should be installed.<br/>
        /// This has no effect on 32 bit operating systems, as 64 bit files cannot be installed.
        /// </summary>
        public Models.Architecture Architecture
        {
            get
            {
                return _architecture;
            }
            // 64-bit cannot be chosen on a 32-bit operating system; x64 is silently stored as x86
            // there.
            [ExcludeFromCodeCoverage]
            set
            {
                if (!Environment.Is64BitOperatingSystem && value == Architecture.x64)
                {
                    _architecture = Architecture.x86;
                    return;
                }
                _architecture = value;
            }
        }

        public string InstallationName
        {
            get
            {
                return _installationName;
            }
            // The value is trimmed before it is checked and stored, so " Default " is rejected
            // too. Null stays null.
            set
            {
                string text = value?.Trim();
                if (InstallationExtensions.EqualsInstallationName("Default", text))
                {
                    throw new ArgumentException("The value 'Default' cannot be used as installation name.");
                }
                _installationName = text;
            }
        }

        protected AbstractInstallationParameter()
        {
        }

        /// <summary>
        /// Sets the installation to be silent.
        /// </summary>
        /// <param name="destinationFolder"></param>
        public void SetSilentInstall(string destinationFolder)
        {
            if (string.IsNullOrWhiteSpace(destinationFolder))
            {
                throw new ArgumentException("Parameter cannot be null or empty if installation should be silent.", "destinationFolder");
            }
            // Silent is only ever switched on, never back off, and always together with a
            // destination folder that is not blank.
            DestinationFolder = destinationFolder;
            Silent = true;
        }
    }
}
