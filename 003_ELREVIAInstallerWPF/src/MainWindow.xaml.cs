/*
 * Hosts the installer's main view: it shares one snackbar queue between the view model and the
 * on-screen snackbar, adds the nav bar when enabled, and reacts to messenger messages by closing,
 * restoring itself or logging and showing an error. Once its native window exists, it hooks the
 * Win32 message loop so the single-instance handler sees every window message. The back and
 * refresh commands pass straight to the navigator, and closing the window notifies the view model.
 */
using ELREVIA.Installer.WPF.Controls;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class MainWindow : Window
    {
        private readonly IDialogService _dialogService;
        private readonly INavigator _navigator;
        private readonly ILogger<MainWindow> _logger;
        private HwndSource _source;

        public MainWindow(MainViewModel viewModel,
            IDialogService dialogService,
            INavigator navigator,
            ILogger<MainWindow> logger,
            IMessenger messenger)
        {
            _dialogService = dialogService;
            _navigator = navigator;
            _logger = logger;
            InitializeComponent();
            DataContext = viewModel;

            // A single queue, with a five-second display time and bound to this window's
            // dispatcher, is given to both the view model and the snackbar, so messages the view
            // model enqueues appear in this window.
            var queue = new SnackbarMessageQueue(TimeSpan.FromSeconds(5.0), this.Dispatcher);
            viewModel.MessageQueue = queue;
            _snackbar.MessageQueue = queue;

            if (AppServices.ShowNavBar)
            {
                navBarFrame.Content = new NavBar();
            }

            // This window is the recipient token, and each handler runs synchronously on whichever
            // thread sends the message.
            messenger.Register<CloseAppMessage>(this, HandleCloseAppMessage);
            messenger.Register<ShowMainWindowMessage>(this, HandleShowMainWindowMessage);
            messenger.Register<Exception>(this, HandleException);
        }

        private async void NavigateBack(object sender, ExecutedRoutedEventArgs e)
        {
            // Without the nav bar the back command does nothing.
            if (AppServices.ShowNavBar)
            {
                await _navigator.GoBackAsync();
            }
        }

        private async void Refresh(object sender, ExecutedRoutedEventArgs e)
        {
            await _navigator.RefreshAsync();
        }

        private void HandleCloseAppMessage(object sender, CloseAppMessage msg)
        {
            // We need to close the main window on the UI thread
            Dispatcher.Invoke(() =>
            {
                Close();
            });
        }

        private void HandleShowMainWindowMessage(object sender, ShowMainWindowMessage msg)
        {
            // A minimized window is restored first so that it becomes visible when activated.
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }

        private void HandleException(object sender, Exception ex)
        {
            _logger.LogError(ex, "Unexpected Error");
            // The dialog is shown on a thread-pool task, so the sender is not blocked while the
            // dialog stays open.
            Task.Run(() => _dialogService.ShowMessage(ex.Message, global::ELREVIA.Installer.WPF.Resources.UnexpectedError, isCancellable: false, isYesNo: false, MessageBoxImage.Error));
        }

        #region Single Instance Handling

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The native window handle exists only from this point on, so the hook cannot be added
            // in the constructor.
            _source = PresentationSource.FromVisual(this) as HwndSource;
            _source.AddHook(HandleMessage);
        }

        protected virtual IntPtr HandleMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Every message is forwarded, and returning zero with handled left false lets WPF
            // process the message as usual.
            App.SingleInstance.HandleWindowMessage(msg);
            return IntPtr.Zero;
        }

        #endregion

        /// <summary>
        /// The cast relies on DataContext still being the MainViewModel that the constructor set.
        /// </summary>
        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            (DataContext as MainViewModel).OnViewClosing();
        }
    }
}
