/*
 * Two levels with Error first, so the default value 0 means Error, not Information.
 */
namespace ELREVIA.Installer.WPF.Utils;

public enum Severity
{
    Error,
    Information
}
