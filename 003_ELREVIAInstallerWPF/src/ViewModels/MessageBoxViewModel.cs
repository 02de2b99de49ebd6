/*
 * Holds what a message box view binds to: a fixed title, text, button set and icon, plus button
 * captions preset from localized resources but replaceable. Result starts as None until something
 * sets it.
 */
using System.Windows;

namespace ELREVIA.Installer.WPF.ViewModels;

public sealed class MessageBoxViewModel : ViewModelBase
{
    public string Title { get; }
    public string Message { get; }
    public MessageBoxButton Button { get; }
    public MessageBoxImage Image { get; }

    public string Ok { get; set; }
    public string Yes { get; set; }
    public string No { get; set; }
    public string Cancel { get; set; }

    public MessageBoxResult Result { get; set; }

    public bool IsYesNo => Button is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel;

    public bool IsCancellable => Button is MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel;

    public bool HasImage => Image != MessageBoxImage.None;

    /// <summary>
    /// Example: YesNoCancel gives Yes, with IsCancellable true; OKCancel gives OK, with IsYesNo
    /// false.
    /// </summary>
    public MessageBoxResult PositiveResult => IsYesNo ? MessageBoxResult.Yes : MessageBoxResult.OK;

    public MessageBoxViewModel(string title, string message, MessageBoxButton button, MessageBoxImage image)
    {
        Title = title;
        Message = message;
        Button = button;
        Image = image;

        Ok = Resources.OK;
        Yes = Resources.Yes;
        No = Resources.No;
        Cancel = Resources.Cancel;
        Result = MessageBoxResult.None;
    }
}
