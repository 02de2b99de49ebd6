using System.Windows;
using ELREVIA.Installer.WPF.Services;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Lists the notifications of this session; they count as seen once closed.
/// </summary>
public partial class NotificationLogDialog : Window
{
    public NotificationLogDialog()
    {
        InitializeComponent();
    }

    private void OnClosed(object sender, EventArgs e) => (DataContext as INotificationLogService)?.MarkAllViewed();
}
