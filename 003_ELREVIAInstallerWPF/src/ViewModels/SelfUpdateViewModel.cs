/*
 * Backs a dialog that offers an update of the installer itself. The constructor builds the current
 * version from the registry. ActivateAsync receives the offered version and derives a setup id to
 * look up a teaser-notes URL. It closes the dialog at once if the user already skipped this or a
 * later version. Setting TeaserNotesUri starts an HTTP check, and that check together with the web
 * view's initialization result sets TeaserNotesExists, while skipping stores the offered version
 * in settings and closes the dialog with false.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Services;
using CommunityToolkit.Mvvm.Input;
using Deployment.Common;
using Deployment.Repository.Setup;
using Microsoft.Web.WebView2.Core;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public class SelfUpdateViewModel : ViewModelBase, IActivatable
    {
        private readonly ISettingsProvider _settingsProvider;
        private readonly IProductHandler _productHandler;
        private readonly IEnvironment _environment;
        private readonly INavigator _navigator;

        public ICommand SkipThisVersionCommand { get; }

        private Version _updateVersion;
        private readonly Version _currentVersion;

        public SelfUpdateViewModel(
            ISettingsProvider settingsProvider,
            IRegistryService registryService,
            IEnvironment environment,
            IProductHandler productHandler,
            INavigator navigator)
        {
            _settingsProvider = settingsProvider;
            _productHandler = productHandler;
            _environment = environment;
            _navigator = navigator;

            var installerVersion = registryService.GetInstallerVersion();
            _currentVersion = new Version(
                int.Parse(installerVersion.Key.Generation), installerVersion.Version.Patch,
                installerVersion.Version.Hotfix, 0);

            SkipThisVersionCommand = new RelayCommand(SkipThisVersion);
        }
        
        public string TeaserNotesUri
        {
            get => _teaserNotesUri;
            private set
            {
                SetProperty(ref _teaserNotesUri, value);
                // Every assignment starts a new check, and the check continues without being
                // awaited, so TeaserNotesExists updates later.
                CheckWebSiteExists();
            }
        }

        private string _teaserNotesUri;

        public System.Version UpdateVersion
        {
            get => _updateVersion;
            private set
            {
                SetProperty(ref _updateVersion, value);
                // UpdateMessage is derived from UpdateVersion, so its change is raised here as
                // well.
                OnPropertyChanged(nameof(UpdateMessage));
            }
        }

        public string UpdateMessage => _currentVersion.ToString(3) + " -> " + UpdateVersion?.ToString(3);

        public bool TeaserNotesExists
        {
            get => _teaserNotesExists;
            private set => SetProperty(ref _teaserNotesExists, value);
        }
        bool _teaserNotesExists;

        private async Task CheckWebSiteExists()
        {
            if (String.IsNullOrEmpty(TeaserNotesUri))
            {
                TeaserNotesExists = false;
                return;
            }
            try
            {
                var uri = new Uri(TeaserNotesUri);
                var root = new Uri(uri.GetLeftPart(UriPartial.Authority));
                var httpClient = _environment.GetHttpClient(root);

                var response = await httpClient.GetAsync(TeaserNotesUri);
                // A non-success status leaves TeaserNotesExists at its prior value; only an empty
                // URI or an exception sets it false.
                if (response.IsSuccessStatusCode)
                    TeaserNotesExists = true;
            }
            catch
            {
                TeaserNotesExists = false;
            }
        }

        public Task ActivateAsync(object parameter)
        {
            if (parameter is Version newVersion)
            {
                UpdateVersion = newVersion;
                // The offered version is mapped into setup terms, the reverse of the constructor:
                // Major as generation, Minor as patch, Build as hotfix and Revision as build, with
                // a fixed product name and 32 bits.
                SetupId setupId = new SetupId(
                new SetupKey
                {
                    Product = "Lanrovel PLC Designer Installer",
                    Bit = 32,
                    Generation = newVersion.Major.ToString()
                },
                new SetupVersion
                {
                    Patch = newVersion.Minor,
                    Hotfix = newVersion.Build,
                    Build = newVersion.Revision
                });
                TeaserNotesUri = _productHandler.GetTeaserNotesUrl(setupId);

            var skippedVersion = GetSkippedUpdateVersion();
            if (skippedVersion != null && skippedVersion >= newVersion)
            {
                _navigator.CloseDialog(null, false);
                return Task.CompletedTask;
            }
        }
            return Task.CompletedTask;
        }

        public void Standby()
        {
        }

        public void WebViewInitialized(CoreWebView2InitializationCompletedEventArgs args)
        {
            // A failed web view start hides the notes even if the HTTP check succeeded.
            if (!args.IsSuccess)
                TeaserNotesExists = false;
        }

        private void SkipThisVersion()
        {
            // Stores UpdateVersion, so later activations with this or an older version close at
            // once.
            SaveSkippedUpdateVersion(UpdateVersion);

            _navigator.CloseDialog(null, false);
        }

        private Version GetSkippedUpdateVersion()
        {
            var settings = _settingsProvider.GetSettings(null);
            return settings.SkippedUpdateVersion;
        }

        private void SaveSkippedUpdateVersion(System.Version versionToSkip)
        {
            // Any exception from writing settings is swallowed, so skipping still closes the
            // dialog.
            try
            {
                _settingsProvider.UpdateSettings(settings =>
                {
                    settings.SkippedUpdateVersion = versionToSkip;
                    return true;
                }, null);
            }
            catch
            {
                // ignore saving errors
            }
        }
    }
}
