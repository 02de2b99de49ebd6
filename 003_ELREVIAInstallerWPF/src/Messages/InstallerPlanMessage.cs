using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.Messages
{
    /// <summary>
    /// Asks for a plan to be confirmed by the user and run. The optional message, link and link
    /// content become the warning section of the confirmation; the callbacks get the plan's result.
    /// </summary>
    public sealed class InstallerPlanMessage
    {
        public InstallerPlanMessage(InstallerPlan plan, Action<bool> onCompleted = null, string additionalMessage = null,
            string messageLink = null, string linkContent = null)
        {
            Plan = plan;
            OnCompleted = onCompleted;
            WarningHeader = additionalMessage;
            WarningText = messageLink;
            WarningConfirmationText = linkContent;
        }

        public InstallerPlanMessage(InstallerPlan plan, Func<bool, Task> onCompletedAsync, string additionalMessage = null,
            string messageLink = null, string linkContent = null)
            : this(plan, (Action<bool>)null, additionalMessage, messageLink, linkContent)
        {
            OnCompletedAsync = onCompletedAsync;
        }

        public InstallerPlan Plan { get; }

        public Action<bool> OnCompleted { get; }

        public Func<bool, Task> OnCompletedAsync { get; }

        /// <summary>
        /// Runs once the message has been dealt with, whether the plan ran, was declined or failed.
        /// </summary>
        public Action OnHandled { get; set; }

        public string InfoHeader { get; set; }

        public string WarningHeader { get; set; }

        public string WarningText { get; set; }

        public string WarningConfirmationText { get; set; }

        public string AdditionalInformationText { get; set; }

        /// <summary>
        /// True when running the plan writes the settings file (new installations are registered
        /// there), so cached settings must be read again afterwards.
        /// </summary>
        public bool ContainsSettingChanges() => Plan?.Actions?.Any(a => a is CreateInstallationAction) == true;
    }
}
