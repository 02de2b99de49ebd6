/*
 * Declares one parameterless method, StopBackgroundWork, that returns nothing.
 */
namespace ELREVIA.Installer.WPF.Services;

public interface IStopBackgroundWork
{
    void StopBackgroundWork();
}
