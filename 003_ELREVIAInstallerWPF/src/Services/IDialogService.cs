/*
 * Declares the user dialogs the installer can raise. These are message boxes, file and directory
 * pickers, a choice picker, and confirmations for an installer plan, for packages missing across
 * installations, for terminating processes and for starting an executable. Pickers return a bool
 * and hand the selection out through an out parameter, so callers must check the bool before using
 * the value. Message methods return bool?, which leaves room for a third outcome besides true and
 * false.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.WorkingCopyServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace ELREVIA.Installer.WPF.Services;

public interface IDialogService
{
    /// <summary>
    /// With the defaults this is a plain message box that is neither cancellable nor yes/no and
    /// shows no icon.
    /// </summary>
    bool? ShowMessage(string message, string title, bool isCancellable = false, bool isYesNo = false, MessageBoxImage image = MessageBoxImage.None);

    bool SelectDirectory(out DirectoryInfo directory);

    bool SelectFile(out FileInfo file, string filter);

    bool SelectFiles(out List<FileInfo> files, string filter);

    bool SaveFile(out FileInfo file, string filter);

    Task<string> GetChoiceAsync(IEnumerable<KeyValuePair<string, string>> choices, string title, string infoText);

    /// <summary>
    /// Every text parameter defaults to null, so a caller may pass only the plan.
    /// </summary>
    public Task<bool> ConfirmInstallerPlanAsync(InstallerPlan plan,
                                                string infoHeader = null,
                                                string warningHeader = null,
                                                string warningText = null,
                                                string warningConfirmationText = null,
                                                string additionalInfoText = null);
    public Task<bool> MultipleInstallationsPackageMissingListConfirmation(string infoHeader = null, Dictionary<Models.Installation, string> packageList = null);

    Task<bool> ShowTerminateProcessesMessage(Tuple<string, int>[] processes, string title);

    Task<bool> ConfirmStartExecutable(string executable, IBaseTask iBaseTask = null);

    bool? ShowModalMessage(string message, MessageBoxImage image = MessageBoxImage.None);
}
