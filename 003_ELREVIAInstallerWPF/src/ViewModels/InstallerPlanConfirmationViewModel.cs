/*
 * Confirmation state built from an installer plan: the info text lists the plan name and each
 * action's info, while the warning and additional-info texts are gathered from the actions at
 * construction. Headers and confirmation labels are filled only when the matching text exists, and
 * AllConfirmed stays false until every present section is ticked.
 */
using System;
using System.Text;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed class InstallerPlanConfirmationViewModel : ViewModelBase, IConfirmationViewModel
    {
        private readonly InstallerPlan _plan;
        private bool _isWarningConfirmed;
        private bool _isAdditionalInfoConfirmed;

        public bool IsWarningConfirmed
        {
            get { return !HasWarnings || _isWarningConfirmed; }
            set
            {
                SetProperty(ref _isWarningConfirmed, value);
                OnPropertyChanged(nameof(AllConfirmed));
            }
        }
        /// <summary>
        /// Any non-blank warning field counts, so setting only a header afterwards also requires
        /// the warning to be confirmed.
        /// </summary>
        public bool HasWarnings { get => !string.IsNullOrWhiteSpace(WarningHeader) || !string.IsNullOrWhiteSpace(WarningConfirmationText) || !string.IsNullOrWhiteSpace(WarningText); }
        public string WarningHeader { get; set; }
        public string WarningConfirmationText { get; set; }

        /// <summary>
        /// Unlike warnings, additional info counts as present for any non-null text, including an
        /// empty one.
        /// </summary>
        public bool HasAdditionalInfo => AdditionalInfoText != null;
        public string WarningText { get; set; }
        public string AdditionalInfoText { get; set; }
        public string AdditionalInfoConfirmationText { get; set; }

        public bool IsAdditionalInfoConfirmed
        {
            get { return !HasAdditionalInfo || _isAdditionalInfoConfirmed; }
            set
            {
                SetProperty(ref _isAdditionalInfoConfirmed, value);
                OnPropertyChanged(nameof(AllConfirmed));
            }
        }

        public bool AllConfirmed => IsWarningConfirmed && IsAdditionalInfoConfirmed;

        public string InfoHeader { get; set; } = $"{Resources.FollowingOperationsWillBePerformed}{Environment.NewLine}{Resources.ClickOkToProceedWithListedChanges}";

        public InstallerPlanConfirmationViewModel(InstallerPlan plan)
        {
            _plan = plan;

            // WarningText is still null here, so GetWarningText builds it from the actions; with
            // no warnings it becomes an empty string, leaving HasWarnings false.
            WarningText = GetWarningText();
            if (!string.IsNullOrWhiteSpace(WarningText))
            {
                WarningHeader = Resources.WarningHeaderDefault;
                WarningConfirmationText = Resources.WarningConfirmationDefault;               
            }

            // GetAdditionalInfoText returns null when no action has additional info, because
            // AdditionalInfoText is still null at this point.
            AdditionalInfoText = GetAdditionalInfoText();
            if (AdditionalInfoText != null)
            {
                AdditionalInfoConfirmationText = Resources.AdditionalInfoConfirmationDefault;
            }
        }  
        
        public string GetInfoText()
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(_plan.Name))
            {
                // For a plan named Update the header is ==== Update ==== followed by a blank line;
                // each action's info is likewise followed by a blank line.
                sb.Append("==== ").Append(_plan.Name).AppendLine(" ====").AppendLine();
            }
            foreach (var action in _plan.Actions)
            {
                sb.AppendLine(action.GetInfoText());
                sb.AppendLine();
            }

            return sb.ToString();
        }

        public string GetWarningText()
        {
            // Once built, the text is cached: an empty cached value reads back as null, and later
            // calls skip the actions.
            if (WarningText != null) return (WarningText == string.Empty) ? null : WarningText;

            var sb = new StringBuilder();
            foreach (var action in _plan.Actions)
            {
                var warning = action.GetWarning();
                if (!string.IsNullOrWhiteSpace(warning))
                {
                    sb.AppendLine(warning);
                    sb.AppendLine();
                }
            }

            WarningText = sb.ToString();
            return WarningText;
        }

        public string GetAdditionalInfoText()
        {
            var sb = new StringBuilder();
            var anyAdditionalInfo = false;
            foreach (var action in _plan.Actions)
            {
                var additionalInfo = action.GetAdditionalInfo();
                if (!string.IsNullOrWhiteSpace(additionalInfo))
                {
                    anyAdditionalInfo = true;
                    sb.AppendLine(additionalInfo);
                    sb.AppendLine();
                }
            }

            // Without any action info the current property value is returned, so text set from
            // outside survives a later call.
            return anyAdditionalInfo ? sb.ToString() : AdditionalInfoText;
        }
    }

}
