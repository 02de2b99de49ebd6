/*
 * Three ordered states with no explicit values, so Bad, Warn and Good are 0, 1 and 2, and Bad is
 * the default.
 */
namespace ELREVIA.Installer.WPF.Interfaces;

public enum SignState
{
    Bad,
    Warn,
    Good
}
