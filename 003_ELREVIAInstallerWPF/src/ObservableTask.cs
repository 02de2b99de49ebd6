using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF;

/// <summary>
/// Wrapper for <see cref="Task"/> to report progress.
/// </summary>
public class ObservableTask : BaseTask
{
    /// <summary>
    /// Adds nothing to BaseTask; it exists only to make the public constructor available.
    /// </summary>
    public ObservableTask(string name, Task<bool> task = null, string description = null) :
        base(name, task, description)
    {
    }
}
