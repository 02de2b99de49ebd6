using System;
using System.Threading;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Runs the actions of an installer plan in order.
    /// </summary>
    public interface IInstallerPlanRunner
    {
        Task<bool> RunAsync(InstallerPlan plan, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Runs the installer actions of one type.
    /// </summary>
    public interface IInstallerActionRunner
    {
        Type ActionType { get; }

        Task<bool> RunAsync(IInstallerAction action, CancellationToken cancellationToken);
    }

    /// <summary>
    /// One step of an installer plan.
    /// </summary>
    public interface IInstallerAction
    {
        string Name { get; }

        /// <summary>
        /// Takes over the results of the action that ran before this one.
        /// </summary>
        void SetInputs(IInstallerAction previousAction);
    }
}
