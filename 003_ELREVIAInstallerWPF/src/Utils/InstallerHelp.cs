using System.Diagnostics;
using System.Windows;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Services;

namespace ELREVIA.Installer.WPF.Utils;

/// <summary>
/// Opens the online help in the browser. The customization value App/HelpUrls (a dictionary) can
/// name a page per window or page type and the start page under the key "Start".
/// </summary>
public sealed class InstallerHelp
{
    public const string StartPageKey = "Start";
    public const string DefaultHelpUrl = "https://help.vendor.example/installer/";

    private readonly IShellService _shellService;
    private readonly ICustomization _customization;

    public InstallerHelp(IShellService shellService, ICustomization customization)
    {
        _shellService = shellService;
        _customization = customization;
    }

    /// <summary>
    /// Opens the page for the window that asked for help (the type of its content first), else the
    /// start page.
    /// </summary>
    public void Help(object sender)
    {
        var window = sender as Window;
        var url = GetUrl(window?.Content?.GetType().Name) ?? GetUrl(sender?.GetType().Name);
        Open(url ?? StartPageUrl);
    }

    public void OpenHelpStartPage() => Open(StartPageUrl);

    private string StartPageUrl => GetUrl(StartPageKey) ?? DefaultHelpUrl;

    private string GetUrl(string key)
    {
        return key != null
               && _customization.TryGetValue(Section.App, Setting.HelpUrls, out IDictionary<string, string> urls)
               && urls != null
               && urls.TryGetValue(key, out var url)
            ? url
            : null;
    }

    private void Open(string url) => _shellService.StartProcess(new Process { StartInfo = new ProcessStartInfo(url) { UseShellExecute = true } });
}
