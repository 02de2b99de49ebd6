/*
 * WPF value converter that shows an element only for pre-release data: a string collection is
 * passed to UpdateMode.IsPreRelease, and its answer selects Visible or Collapsed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.Utils
{
    public sealed class IsPreReleasePackageToVisibility : MarkupConverter<IsPreReleasePackageToVisibility>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ICollection<string> collection)
            {
                return UpdateMode.IsPreRelease(collection) ? Visibility.Visible : Visibility.Collapsed;
            }

            // Null, or any value that is not a string collection, collapses the element.
            return Visibility.Collapsed;
        }
    }
}
