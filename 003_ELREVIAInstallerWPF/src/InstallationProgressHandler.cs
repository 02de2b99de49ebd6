/*
 * Translates package-engine install progress into progress notifications on an ObservableTask,
 * tagging each report with the unit "INFO" or "CIC" and an item name. Exception reports are shown
 * to the user in an error dialog, and if the dialog returns true, Report throws
 * OperationCanceledException, so the cancellation surfaces in whatever code invoked the progress
 * callback.
 */
using System;
using System.Windows;
using ELREVIA.Installer.WPF.Services;
using TorlaRix.PackageEngine;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF;

/// <summary>
/// Intercepts install progress messages and reports them via task progress
/// </summary>
public sealed class InstallationProgressHandler : IProgress<IPackageInstallProgress>
{
    private readonly ObservableTask _installationTask;
    private readonly IDialogService _dialogService;

    public InstallationProgressHandler(ObservableTask installationTask, IDialogService dialogService)
    {
        _installationTask = installationTask;
        _dialogService = dialogService;
    }

    public void Report(IPackageInstallProgress value)
    {
        switch (value.ProgressType)
        {
            case PackageInstallProgressType.OverallProgress:
                {
                    // Overall and CIC progress read only the first ProgressData entry.
                    var progressData = value.ProgressData[0];
                    _installationTask.OnProgress(progressData.Current, progressData.Total, "INFO",
                        progressData.Name);
                    break;
                }
            case PackageInstallProgressType.InstallCicProgress:
            case PackageInstallProgressType.UninstallCicProgress:
                {
                    var progressData = value.ProgressData[0];
                    _installationTask.OnProgress(progressData.Current, progressData.Total, "CIC",
                        progressData.Name);
                    break;
                }
            case PackageInstallProgressType.InstallCicDetailProgress:
                {
                    var actionProgress = value.ProgressData[0];
                    var queueProgress = value.ProgressData[1];
                    // Action and queue counters are summed into one figure, e.g. action 2 of 5
                    // plus queue 3 of 10 reports 5 of 15, with both names joined by a space.
                    _installationTask.OnProgress(actionProgress.Current + queueProgress.Current
                        , actionProgress.Total + queueProgress.Total, "CIC",
                        actionProgress.Name + " " + queueProgress.Name);
                    break;
                }
            case PackageInstallProgressType.Exception:
                var exception = value.Error;
                if (_dialogService.ShowMessage(string.Format(Resources.LogItemExceptionOccurred, exception.Message),
                        Resources.Error, false, true, MessageBoxImage.Error) == true)
                {
                    throw new OperationCanceledException(exception.Message);
                }

                // Any other dialog result lets installation continue after the error is shown.
                break;
            default:
                // Every progress type without a case here throws, so new enum values need a case.
                throw new InvalidOperationException("Unknown enum type");
        }
    }
}
