/*
 * Gives the language code for the package manager command line from the culture the operating
 * system was installed with.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace ELREVIA.Installer.Utils
{
    public static class CultureUtils
    {
        /// <summary>
        /// The package names vary by culture.
        /// </summary>
        [ExcludeFromCodeCoverage(Justification = "Cannot test system function")]
        public static string GetPackageManagerCliCulture()
        {
            CultureInfo culture = CultureInfo.InstalledUICulture;
            // Both Simplified Chinese culture names map to the "zh-CHS" culture's name. Any other
            // culture returns its two-letter code, so "de-DE" yields "de".
            if (culture.Equals(CultureInfo.GetCultureInfo("zh-Hans")) || culture.Equals(CultureInfo.GetCultureInfo("zh-CHS")))
            {
                return CultureInfo.GetCultureInfo("zh-CHS").Name;
            }
            return culture.TwoLetterISOLanguageName;
        }
    }
}
