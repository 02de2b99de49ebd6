/*
 * Confirmation state built from three fixed strings: info, warning and additional info. The
 * warning and additional-info checkboxes only block confirmation when their text is non-blank, and
 * AllConfirmed combines both so bindings can gate proceeding on it.
 */
using System;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public class DefaultConfirmationViewModel : ViewModelBase, IConfirmationViewModel
    {
        private bool _isWarningConfirmed;
        private bool _isAdditionalInfoConfirmed;
        private readonly string _infoText;
        private readonly string _warningText;
        private readonly string _additionalInfoText;

        public bool IsWarningConfirmed
        {
            // With no warning text the warning counts as confirmed, whatever the backing flag
            // holds.
            get { return !HasWarnings || _isWarningConfirmed; }
            set
            {
                SetProperty(ref _isWarningConfirmed, value);
                // AllConfirmed is computed, so its change must be announced by hand whenever
                // either flag changes.
                OnPropertyChanged(nameof(AllConfirmed));
            }
        }
        /// <summary>
        /// Whitespace-only warning text counts as no warning here, even though the constructor only
        /// checks for null or empty.
        /// </summary>
        public bool HasWarnings { get => !string.IsNullOrWhiteSpace(GetWarningText()); }
        public string WarningHeader { get => Resources.WarningHeaderDefault; }

        public bool IsAdditionalInfoConfirmed
        {
            get { return !HasAdditionalInfo || _isAdditionalInfoConfirmed; }
            set
            {
                SetProperty(ref _isAdditionalInfoConfirmed, value);
                OnPropertyChanged(nameof(AllConfirmed));
            }
        }

        public bool AllConfirmed => IsAdditionalInfoConfirmed && IsWarningConfirmed;

        public bool HasAdditionalInfo { get => !string.IsNullOrWhiteSpace(GetAdditionalInfoText()); }

        public string InfoHeader { get; set; } = $"{Resources.FollowingOperationsWillBePerformed}{Environment.NewLine}{Resources.ClickOkToProceedWithListedChanges}";

        public string WarningConfirmationText { get; set; } = Resources.WarningConfirmationDefault;
        public string AdditionalInfoConfirmationText { get; set; } = Resources.AdditionalInfoConfirmationDefault;

        public DefaultConfirmationViewModel(string infoText, string warningText, string additionalInfoText)
        {
            _infoText = infoText;
            _additionalInfoText = additionalInfoText;           
            _warningText = warningText;
            // Sections with nothing to confirm are pre-confirmed; for example a null warning with
            // non-empty additional info leaves AllConfirmed waiting only on the additional-info
            // checkbox.
            if (string.IsNullOrEmpty(_warningText))
            {
                IsWarningConfirmed = true;
            }

            if (string.IsNullOrEmpty(_additionalInfoText))
            {
                IsAdditionalInfoConfirmed = true;
            }
        }

        public string GetInfoText()
        {
            return _infoText;
        }

        public string GetWarningText()
        {
            return _warningText;
        }

        public string GetAdditionalInfoText()
        {
            return _additionalInfoText;
        }
    }
}
