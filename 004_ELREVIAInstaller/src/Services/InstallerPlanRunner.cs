/*
 * Runs an `InstallerPlan` one action at a time, handing each action to the runner registered for
 * its exact runtime type. Completed actions are removed from the plan's list, so the plan itself
 * holds only the remaining work. Each finished action is passed to the next one through
 * `SetInputs`. The result is false on cancellation, on a missing runner, on a failed action or on
 * any exception, which is logged. It is true only when the list has been emptied.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.Services
{
    public sealed class InstallerPlanRunner : IInstallerPlanRunner
    {
        private readonly ILogger<InstallerPlanRunner> _logger;
        private readonly Dictionary<Type, IInstallerActionRunner> _runners = new();

        public InstallerPlanRunner(IEnumerable<IInstallerActionRunner> actionRunners,
            ILogger<InstallerPlanRunner> logger)
        {
            foreach (var actionRunner in actionRunners)
            {
                // If two runners share an `ActionType`, the one registered last replaces the
                // earlier one.
                _runners[actionRunner.ActionType] = actionRunner;
            }

            _logger = logger;
        }

        public Task<bool> RunAsync(Models.InstallerPlan plan, CancellationToken cancellationToken)
        {
            if (plan == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            // The null check sits outside the async method, so it throws immediately instead of
            // through the returned task.
            return RunInternalAsync(plan, cancellationToken);
        }

        private async Task<bool> RunInternalAsync(Models.InstallerPlan plan, CancellationToken cancellationToken)
        {
            try
            {
                while (plan.Actions.Count > 0)
                {
                    // Cancellation is checked only between actions, never during one.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    var action = plan.Actions[0];
                    var success = false;
                    // Lookup uses the action's exact type, so a runner registered for a base type
                    // does not match. With no runner, `success` stays false and the run stops.
                    if (_runners.TryGetValue(action.GetType(), out var actionRunner))
                    {
                        success = await actionRunner.RunAsync(action, cancellationToken);
                    }

                    if (!success)
                    {
                        return false;
                    }

                    // Removal happens only after success, so a failed or cancelled run leaves the
                    // unfinished action at the head of the list.
                    plan.Actions.RemoveAt(0);
                    if (plan.Actions.Count > 0)
                    {
                        plan.Actions[0].SetInputs(action);
                        // The timestamp is refreshed only when actions remain after the one just
                        // completed.
                        plan.TimeStamp = DateTime.Now;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to execute installer plan '{plan}'", plan.FilePath ?? plan.Name);
                return false;
            }
        }
    }
}
