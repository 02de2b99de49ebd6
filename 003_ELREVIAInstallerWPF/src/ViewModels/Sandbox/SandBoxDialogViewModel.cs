using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Input;
using ELREVIA.Installer.Services.Sandbox;
using CommunityToolkit.Mvvm.Input;

namespace ELREVIA.Installer.WPF.ViewModels.Sandbox;

/// <summary>
/// ViewModel for the sandbox dialog.
/// </summary>
public class SandBoxDialogViewModel : ViewModelBase, IDisposable
{
    private int _current;
    private int _max;
    private string _description;
    private bool _finished;
    private string _finishedMessage = string.Empty;
    private bool _finishedMessageIsWarning;
    private readonly SandBoxProgress _progress;

    /// <summary>
    /// The max value of the progress bar.
    /// </summary>
    public int Max
    {
        get => _max;
        set
        {
            SetProperty(ref _max, value);
            // IsIndeterminate has no backing field and is derived from Max, so its change has to
            // be raised here or bound views keep the old bar mode.
            OnPropertyChanged(nameof(IsIndeterminate));
        }
    }

    /// <summary>
    /// The min value of the progress bar.
    /// </summary>
    public double Min => 0;

    /// <summary>
    /// The current value of the progress bar.
    /// </summary>
    public int Current
    {
        get => _current;
        set => SetProperty(ref _current, value);
    }

    /// <summary>
    /// The description of the current process step.
    /// </summary>
    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    /// <summary>
    /// Determines if the process is indeterminate or goes from a minimum value to a maximum value in deterministic steps.
    /// </summary>
    public bool IsIndeterminate => Max == 0;

    /// <summary>
    /// Determines if the process is finished.
    /// </summary>
    public bool Finished
    {
        get => _finished;
        set => SetProperty(ref _finished, value);
    }

    /// <summary>
    /// Command that gets executed when cancle is called.
    /// </summary>
    public ICommand CancelCommand { get; }

    /// <summary>
    /// Contains a message displayed to the user after the process finished or was canceled.
    /// </summary>
    /// <remarks>
    /// To set this use <see cref="SetFinishMessage(string,bool)"/>
    /// </remarks>
    public string FinishedMessage
    {
        get => _finishedMessage;
        private set => SetProperty(ref _finishedMessage, value);
    }

    /// <summary>
    /// Determines if the message is displayed as a warning or information.
    /// </summary>
    public bool FinishedMessageIsWarning
    {
        get => _finishedMessageIsWarning;
        private set => SetProperty(ref _finishedMessageIsWarning, value);
    }

    /// <inheritdoc />
    public SandBoxDialogViewModel(SandBoxProgress progress, CancellationTokenSource cancellationTokenSource)
    {
        _progress = progress;
        progress.ProgressChanged += ProgressOnProgressChanged;
        // Cancel only signals the token; the source stays owned by the caller and is not disposed
        // here.
        CancelCommand = new RelayCommand(cancellationTokenSource.Cancel);
    }

    private void ProgressOnProgressChanged(object? sender, SandBoxProgressInfo e)
    {
        Current = e.Current;
        // A Max of 0 switches the bar to indeterminate, whatever Current holds.
        Max = e.Max;
        Description = e.Description;
        // Finished only ever moves from false to true here, so a later report with Finished false
        // cannot reopen a dialog already closed by a report or by SetFinishMessage.
        if (Finished == false)
        {
            Finished = e.Finished;
        }
    }

    /// <summary>
    /// Sets the message displayed to the user after the process has been finished or canceled.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <param name="isWarning">Determines if the message should be displayed as a warning or information.</param>
    public void SetFinishMessage(string message, bool isWarning = false)
    {
        FinishedMessage = message;
        // Setting a message always marks the process finished.
        Finished = true;
        FinishedMessageIsWarning = isWarning;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <inheritdoc />
    protected virtual void Dispose(bool disposing)
    {
        // Detaching the handler stops further reports from updating this view model and releases
        // the reference the progress object's event holds to it.
        _progress.ProgressChanged -= ProgressOnProgressChanged;
    }
}
