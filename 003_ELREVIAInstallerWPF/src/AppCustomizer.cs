/*
 * Applies installer customization values to the running WPF application: an app name and a window
 * icon become application resources, listed card buttons are switched off in a shared table, and a
 * service flag removes the Releases add-on channel. Application.Current must exist before
 * ApplyCustomization is called, since it writes into that application's resources.
 */
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.Utils.Model;
using Deployment.Search.Package;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using System;

namespace ELREVIA.Installer.WPF
{
    internal sealed class AppCustomizer
    {
        private readonly ICustomization _customization;
        private readonly ISetupRepositoryProvider _setupRepos;
        private readonly IPackageRepositoryProvider _packageRepos;
        private readonly IEnumerable<IInstallationProvider> _installationProviders;

        public AppCustomizer(ICustomization customization, ISetupRepositoryProvider setupRepos, IPackageRepositoryProvider packageRepos, IEnumerable<IInstallationProvider> installationProviders)
        {
            _customization = customization;
            _setupRepos = setupRepos;
            _packageRepos = packageRepos;
            _installationProviders = installationProviders;
        }

        public void ApplyCustomization()
        {
            if(_customization.HasValue("App", "AppName")
                && _customization.TryGetValue("App", "AppName", out string appName))
            {
                // Assigning by key overwrites any AppName resource defined earlier.
                Application.Current.Resources["AppName"] = appName;
            }

            if(_customization.HasValue("App", "WindowIcon")
                && _customization.TryGetValue("App", "WindowIcon", out string windowIcon))
            {
                // A relative path makes the Uri constructor throw UriFormatException, which stops
                // the remaining steps.
                Application.Current.Resources["WindowIcon"] = new BitmapImage(new Uri(windowIcon, UriKind.Absolute));
            }

            if(_customization.HasValue("App", "DisabledCardButtons"))
            {
                // A stored value that is not this list type throws InvalidCastException.
                var disabledCardButtons = (List<IAdditionalCardButtons.AvailableButtons>)_customization.GetValue("App", "DisabledCardButtons");
                foreach (var cardButton in disabledCardButtons)
                {
                    // Indexer assignment works whether or not the key exists, so repeated buttons
                    // are harmless.
                    AdditionalCardButtons.AdditionalButtons[cardButton] = false;
                }
            }
            if (_customization.IsFlagSet("Services", "DisableDefaultAddOnChannel"))
            {
                _packageRepos.RemoveChannel("Releases");
            }
        }
    }
}
