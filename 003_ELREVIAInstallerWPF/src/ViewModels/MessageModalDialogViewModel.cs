/*
 * Backs a modal message dialog whose OK and Cancel commands both mark it closed and ask the
 * navigator to close the dialog named "modal-message", passing true for OK and false for Cancel.
 */
using System.Windows;

using ELREVIA.Installer.WPF.Services;

using CommunityToolkit.Mvvm.Input;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>
/// View model for the modal message dialog.
/// </summary>
public class MessageModalDialogViewModel : ViewModelBase
{
    /// <summary>
    /// Starts true because the dialog is open as soon as this view model exists; only the two
    /// commands set it false.
    /// </summary>
    private bool _isDialogOpen = true;

    public MessageBoxImage Image { get; set; }
    public string Message { get; }

    public bool IsDialogOpen
    {
        get => _isDialogOpen;
        private set => SetProperty(ref _isDialogOpen, value);
    }

    public RelayCommand OkCommand { get; }

    public RelayCommand CancelCommand { get; }

    public MessageModalDialogViewModel(string message, MessageBoxImage image, INavigator navigation)
    {
        Message = message;
        Image = image;

        OkCommand = new RelayCommand(() =>
        {
            IsDialogOpen = false;
            navigation.CloseDialog("modal-message", true);
        });

        CancelCommand = new RelayCommand(() =>
        {
            IsDialogOpen = false;
            navigation.CloseDialog("modal-message", false);
        });
    }
}
