/*
 * Implements the program's dialogs. Message boxes, confirmations and choices go through the
 * navigator as named dialogs with a view model. File and folder pickers are Windows dialogs shown
 * through the dispatcher. For the navigator dialogs, the view model is read back after the dialog
 * closes and carries the user's answer, while a true dialog result means the dialog was confirmed.
 * ShowMessage and ShowModalMessage block on the asynchronous navigator call, and the other dialogs
 * await it. ConfirmStartExecutable also rewrites a given task's description while it waits for the
 * answer and after it.
 */
using System.Windows;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Utils;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels;
using Microsoft.Win32;

namespace ELREVIA.Installer.WPF.Services;

/// <summary>
/// Shows the program's dialogs through the navigator and the Windows file and folder pickers.
/// </summary>
public sealed class DialogService : IDialogService
{
    private readonly INavigator _navigator;
    private readonly IDispatcher _dispatcher;
    /// <summary>
    /// Used by ConfirmStartExecutable to gather information about an executable that the user is
    /// asked to approve.
    /// </summary>
    private readonly IEnumerable<IExecutableHandlerProvider> _executableHandlerProviders;

    public DialogService(INavigator navigator, IDispatcher dispatcher, IEnumerable<IExecutableHandlerProvider> executableHandlerProviders)
    {
        _navigator = navigator;
        _dispatcher = dispatcher;
        _executableHandlerProviders = executableHandlerProviders;
    }

    /// <summary>
    /// Yes and OK give true, No gives false and Cancel (or closing the window) gives null when
    /// cancelling is offered, otherwise false.
    /// </summary>
    public bool? ShowMessage(string message, string title, bool isCancellable = false, bool isYesNo = false, MessageBoxImage image = MessageBoxImage.None)
    {
        // Picks the button set from the two flags. For example, isYesNo with isCancellable gives
        // YesNoCancel, and neither flag gives plain OK.
        var button = isYesNo
            ? isCancellable ? MessageBoxButton.YesNoCancel : MessageBoxButton.YesNo
            : isCancellable ? MessageBoxButton.OKCancel : MessageBoxButton.OK;
        var viewModel = new MessageBoxViewModel(title, message, button, image);
        // Blocks the calling thread until the dialog has closed. The answer is then read mainly
        // from the view model's Result.
        var dialogResult = _navigator.ShowDialogAsync("message-box", title, viewModel).GetAwaiter().GetResult();

        // When the view model holds none of the listed button results, the dialog result decides.
        // A true dialog result still gives true, and anything else gives null or false depending
        // on isCancellable.
        return viewModel.Result switch
        {
            MessageBoxResult.OK or MessageBoxResult.Yes => true,
            MessageBoxResult.No => false,
            MessageBoxResult.Cancel => null,
            _ => dialogResult == true ? true : isCancellable ? null : false
        };
    }

    public bool? ShowModalMessage(string message, MessageBoxImage image = MessageBoxImage.None)
    {
        var viewModel = new MessageModalDialogViewModel(message, image, _navigator);
        // Returns the navigator's dialog result unchanged. The view model gets the navigator
        // itself, so it can work with it.
        return _navigator.ShowDialogAsync("modal-message", null, viewModel).GetAwaiter().GetResult();
    }

    public bool SelectDirectory(out DirectoryInfo directory)
    {
        var dialog = new OpenFolderDialog();
        // The picker is shown through the dispatcher so it runs on the UI thread even when called
        // from elsewhere. Only an explicit true counts as selected, and on cancel the out value is
        // null.
        var selected = _dispatcher.Invoke(() => dialog.ShowDialog()) == true;
        directory = selected ? new DirectoryInfo(dialog.FolderName) : null;
        return selected;
    }

    public bool SelectFile(out FileInfo file, string filter)
    {
        var dialog = new OpenFileDialog { Filter = filter };
        var selected = _dispatcher.Invoke(() => dialog.ShowDialog()) == true;
        file = selected ? new FileInfo(dialog.FileName) : null;
        return selected;
    }

    public bool SelectFiles(out List<FileInfo> files, string filter)
    {
        var dialog = new OpenFileDialog { Filter = filter, Multiselect = true };
        var selected = _dispatcher.Invoke(() => dialog.ShowDialog()) == true;
        // Each chosen path becomes a FileInfo, kept in the order the dialog reports them.
        files = selected ? dialog.FileNames.Select(name => new FileInfo(name)).ToList() : null;
        return selected;
    }

    public bool SaveFile(out FileInfo file, string filter)
    {
        var dialog = new SaveFileDialog { Filter = filter };
        var selected = _dispatcher.Invoke(() => dialog.ShowDialog()) == true;
        file = selected ? new FileInfo(dialog.FileName) : null;
        return selected;
    }

    /// <summary>
    /// Returns the key of the chosen entry, or null when the dialog was cancelled.
    /// </summary>
    public async Task<string> GetChoiceAsync(IEnumerable<KeyValuePair<string, string>> choices, string title, string infoText)
    {
        var viewModel = new ChoiceViewModel { Choices = choices.ToArray(), InfoText = infoText };
        // Preselects the first choice. With no choices, FirstOrDefault yields a default pair, so
        // SelectedKey starts as null.
        viewModel.SelectedKey = viewModel.Choices.FirstOrDefault().Key;
        // Only a true dialog result returns the selected key; false and null both give null.
        return await _navigator.ShowDialogAsync("choice-dialog", title, viewModel) == true ? viewModel.SelectedKey : null;
    }

    /// <summary>
    /// The given texts replace the plan's own; a given warning text comes before the plan's warnings.
    /// </summary>
    public async Task<bool> ConfirmInstallerPlanAsync(InstallerPlan plan, string infoHeader = null, string warningHeader = null,
        string warningText = null, string warningConfirmationText = null, string additionalInfoText = null)
    {
        var viewModel = new InstallerPlanConfirmationViewModel(plan);
        // A null argument keeps the text the view model built from the plan.
        viewModel.InfoHeader = infoHeader ?? viewModel.InfoHeader;
        viewModel.WarningHeader = warningHeader ?? viewModel.WarningHeader;
        if (warningText != null)
        {
            // For example, warningText "A" with plan warning "B" gives "A", a blank line, then
            // "B". A blank plan warning is replaced by warningText alone.
            viewModel.WarningText = string.IsNullOrWhiteSpace(viewModel.WarningText)
                ? warningText
                : warningText + Environment.NewLine + Environment.NewLine + viewModel.WarningText;
        }

        viewModel.WarningConfirmationText = warningConfirmationText ?? viewModel.WarningConfirmationText;
        if (additionalInfoText != null)
        {
            viewModel.AdditionalInfoText = additionalInfoText;
            // The confirmation text is defaulted only when additional info is given and no
            // confirmation text is set yet.
            viewModel.AdditionalInfoConfirmationText ??= Resources.AdditionalInfoConfirmationDefault;
        }

        // The plan's name becomes the dialog title, falling back to the generic confirmation
        // title. Only a true result counts as confirmed.
        return await _navigator.ShowDialogAsync("confirmation-dialog", plan.Name ?? Resources.ConfirmationDialogTitle, viewModel) == true;
    }

    public async Task<bool> MultipleInstallationsPackageMissingListConfirmation(string infoHeader = null, Dictionary<Installation, string> packageList = null)
    {
        var viewModel = new MultipleInstallationsPackageMissingListViewModel { InfoHeader = infoHeader, Installations = packageList };
        return await _navigator.ShowDialogAsync("multipleinstallation-packagelist", Resources.ConfirmationDialogTitle, viewModel) == true;
    }

    /// <summary>
    /// The dialog's view model gets the processes (name and id) as its activation parameter.
    /// </summary>
    public async Task<bool> ShowTerminateProcessesMessage(Tuple<string, int>[] processes, string title)
    {
        // The process array itself is passed as the dialog's parameter, and only a true result
        // confirms the termination.
        return await _navigator.ShowDialogAsync("terminate-process", title, processes) == true;
    }

    public async Task<bool> ConfirmStartExecutable(string executable, IBaseTask iBaseTask = null)
    {
        // The current description is saved first so it can be restored if the user confirms.
        var description = iBaseTask?.Description;
        if (iBaseTask != null)
        {
            iBaseTask.Description = Resources.AwaitingConfirmation;
        }

        var information = _executableHandlerProviders.GetExecutableInformation(executable);
        var confirmed = await _navigator.ShowDialogAsync("executable-information", Resources.ConfirmationDialogTitle, information) == true;
        if (iBaseTask != null)
        {
            // On denial the description changes to a message naming the executable, so the task
            // shows why it did not start.
            iBaseTask.Description = confirmed ? description : string.Format(Resources.UserDeniedStartOf0, executable);
        }

        return confirmed;
    }
}
