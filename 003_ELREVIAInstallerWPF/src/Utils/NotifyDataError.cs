namespace ELREVIA.Installer.WPF.Utils;

/// <summary>
/// One validation message of a property, as returned by INotifyDataErrorInfo.GetErrors.
/// </summary>
public sealed class NotifyDataError
{
    public string Message { get; init; }

    public Severity Severity { get; init; }

    public override string ToString() => Message;
}
