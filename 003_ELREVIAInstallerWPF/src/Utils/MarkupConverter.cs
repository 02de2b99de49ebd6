using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace ELREVIA.Installer.WPF.Utils;

/// <summary>
/// A value converter that XAML can use directly as a markup extension, e.g.
/// Converter="{utils:IsPreReleasePackageToVisibility}"; one instance per type is shared.
/// </summary>
public abstract class MarkupConverter<TSelf> : MarkupExtension, IValueConverter
    where TSelf : MarkupConverter<TSelf>, new()
{
    private static TSelf _instance;

    public override object ProvideValue(IServiceProvider serviceProvider) => _instance ??= new TSelf();

    public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

    public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
