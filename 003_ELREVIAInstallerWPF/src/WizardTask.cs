using Deployment.Repository;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF;

/// <summary>
/// BaseTask subclass with the same constructor and no added behaviour.
/// </summary>
public class WizardTask : BaseTask
{
    public WizardTask(string name, Task<bool> task = null, string description = null) :
        base(name, task, description)
    {
    }
}
