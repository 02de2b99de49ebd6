namespace ELREVIA.Installer.WPF.Utils;

/// <summary>
/// An item offered in a list together with whether the user may pick it.
/// </summary>
public sealed class Selectable<T>
{
    public Selectable(T inner, bool isSelectable = true)
    {
        Inner = inner;
        IsSelectable = isSelectable;
    }

    public T Inner { get; }

    public bool IsSelectable { get; }

    public override string ToString() => Inner?.ToString() ?? string.Empty;
}
