/*
 * Loads the stored settings into bindable properties when activated and writes them back when
 * SaveCommand runs. ActivateAsync fills the channel lists from both repository providers and
 * copies each setting. Save compares the values against the stored settings before updating them.
 * It then announces a changed setup channel and sends a saved notification through the messenger.
 */
using System.Globalization;
using System.Windows.Input;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>
/// Settings page: default channels for new installations, language and proxy.
/// </summary>
public sealed class SettingsViewModel : ViewModelBase, IActivatable
{
    private readonly ISettingsProvider _settingsProvider;
    private readonly ISetupRepositoryProvider _setupRepositoryProvider;
    private readonly IPackageRepositoryProvider _packageRepositoryProvider;
    private IReadOnlyList<string> _setupChannels = [];
    private IReadOnlyList<string> _addOnChannels = [];
    private string _setupChannel;
    private string _addOnChannel;
    private string _culture;
    private bool _useSystemProxy;
    private string _proxyAddress;

    public SettingsViewModel(ISettingsProvider settingsProvider, ISetupRepositoryProvider setupRepositoryProvider,
        IPackageRepositoryProvider packageRepositoryProvider, IMessenger messenger) : base(messenger)
    {
        _settingsProvider = settingsProvider;
        _setupRepositoryProvider = setupRepositoryProvider;
        _packageRepositoryProvider = packageRepositoryProvider;
        // Save runs on the thread pool, and any exception it throws is handed to the messenger
        // instead of reaching the UI.
        SaveCommand = new AsyncCommand(() => Task.Run(Save), null, e => Messenger.Send(e));
    }

    /// <summary>
    /// Culture names offered, with their display names; the empty name follows the system.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> Cultures { get; } =
        new[] { "", "en", "de" }.Select(c => new KeyValuePair<string, string>(c, c == "" ? Resources.SystemLanguage : CultureInfo.GetCultureInfo(c).NativeName)).ToList();

    public IReadOnlyList<string> SetupChannels
    {
        get => _setupChannels;
        private set => SetProperty(ref _setupChannels, value);
    }

    public IReadOnlyList<string> AddOnChannels
    {
        get => _addOnChannels;
        private set => SetProperty(ref _addOnChannels, value);
    }

    public string SetupChannel
    {
        get => _setupChannel;
        set => SetProperty(ref _setupChannel, value);
    }

    public string AddOnChannel
    {
        get => _addOnChannel;
        set => SetProperty(ref _addOnChannel, value);
    }

    public string Culture
    {
        get => _culture;
        set => SetProperty(ref _culture, value);
    }

    public bool UseSystemProxy
    {
        get => _useSystemProxy;
        set => SetProperty(ref _useSystemProxy, value);
    }

    public string ProxyAddress
    {
        get => _proxyAddress;
        set => SetProperty(ref _proxyAddress, value);
    }

    public ICommand SaveCommand { get; }

    public Task ActivateAsync(object parameter)
    {
        var settings = _settingsProvider.GetSettings();
        // Empty channel names are left out of both lists.
        SetupChannels = _setupRepositoryProvider.GetChannels().Where(c => !string.IsNullOrEmpty(c)).ToList();
        AddOnChannels = _packageRepositoryProvider.GetChannels().Where(c => !string.IsNullOrEmpty(c)).ToList();
        SetupChannel = settings.SetupChannel;
        AddOnChannel = settings.AddOnChannel;
        // A stored null culture becomes the empty entry of Cultures, which follows the system
        // language.
        Culture = settings.Culture ?? "";
        UseSystemProxy = settings.UseSystemProxy;
        ProxyAddress = settings.ProxyAddress;
        return Task.CompletedTask;
    }

    public void Standby()
    {
    }

    private void Save()
    {
        var old = _settingsProvider.GetSettings();
        // Read before UpdateSettings, since afterwards the stored values equal the new ones.
        var setupChannelChanged = old.SetupChannel != SetupChannel;
        // Null and empty count as the same. A stored null with the system entry selected compares
        // "" with "", so no restart is asked for.
        var cultureChanged = (old.Culture ?? "") != Culture;
        _settingsProvider.UpdateSettings(settings =>
        {
            settings.SetupChannel = SetupChannel;
            settings.AddOnChannel = AddOnChannel;
            // The empty culture is stored as null again, and a blank proxy address is stored as
            // null too.
            settings.Culture = string.IsNullOrEmpty(Culture) ? null : Culture;
            settings.UseSystemProxy = UseSystemProxy;
            settings.ProxyAddress = string.IsNullOrWhiteSpace(ProxyAddress) ? null : ProxyAddress;
            return true;
        });

        if (setupChannelChanged)
        {
            // Only a real change of the setup channel is announced.
            Messenger.Send(new SetupChannelChangedMessage(SetupChannel));
        }

        // A changed culture gets the text that asks for a restart; any other save gets the plain
        // saved text.
        Messenger.Send(new NotificationMessage(cultureChanged ? Resources.SettingsSavedRestart : Resources.SettingsSaved));
    }
}
