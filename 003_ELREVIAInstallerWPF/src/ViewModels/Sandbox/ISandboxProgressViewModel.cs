/*
 * Progress values a sandbox page exposes for binding; Min is fixed at 0.
 */
namespace ELREVIA.Installer.WPF.ViewModels.Sandbox;

public interface ISandboxProgressViewModel
{
    double Min => 0;
    
    int Max { get; }
    int Current { get; }
    string Description { get; }
    bool IsIndeterminate { get; }
}
