/*
 * View model for a confirmation with info, warning and additional-info texts. The warning part and
 * the additional-info part each have their own settable confirmed flag. HasWarnings and
 * HasAdditionalInfo say which parts exist, and AllConfirmed is a read-only flag.
 */
namespace ELREVIA.Installer.WPF.ViewModels
{
    public interface IConfirmationViewModel
    {
        bool IsWarningConfirmed { get; set; }
        bool HasWarnings { get; }

        string InfoHeader { get; }

        string WarningHeader { get; }

        string WarningConfirmationText { get; }

        bool HasAdditionalInfo { get; }

        string GetInfoText();

        string GetWarningText();

        string GetAdditionalInfoText();

        public string AdditionalInfoConfirmationText { get; }

        bool IsAdditionalInfoConfirmed { get; set; }

        bool AllConfirmed { get; }
    }
}
