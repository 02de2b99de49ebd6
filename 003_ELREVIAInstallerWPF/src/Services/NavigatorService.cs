/*
 * Maps string keys to element types, resolves those types from the service provider, activates
 * them with a parameter, and then places them in the main window's frame or shows them as a window
 * or modal dialog. Frame navigation keeps a stack of key/parameter pairs. A lock-guarded
 * _isNavigating flag lets only one frame navigation run at a time. Each navigation stops
 * background work on the old content, activates and shows the new content, puts the old content on
 * standby and sends a NavigationMessage. Windows and dialogs get the same stop and standby calls
 * when they close, and UI objects are reached through the dispatcher when the caller is off the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ELREVIA.Installer.WPF.Services
{
    /// <summary>
    /// Singleton service to navigate between pages and open windows.
    /// </summary>
    [ExcludeFromCodeCoverage()]
    public sealed class NavigatorService : ViewModelBase, INavigator, IHostedService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IDispatcher _dispatcher;
        private readonly IMessenger _messenger;
        private readonly IShellService _shellService;
        private readonly ICustomization _customization;
        /// <summary>
        /// Changes only after the new content is in the frame, so while a navigation is running it
        /// still names the page being left.
        /// </summary>
        private string _currentPageKey;
        private MainWindow _mainWindow;
        /// <summary>
        /// Read and written only under _syncroot. A navigation that finds it set returns at once,
        /// so concurrent requests are dropped rather than queued.
        /// </summary>
        private bool _isNavigating;

        public string CurrentPageKey
        {
            get => _currentPageKey;
            private set => SetProperty(ref _currentPageKey, value);
        }

        private readonly object _syncroot = new object();
        /// <summary>
        /// Filled by Configure. Lookups that use the indexer throw KeyNotFoundException for a key
        /// that was never configured.
        /// </summary>
        private readonly Dictionary<string, Type> _frameworkElements = [];
        /// <summary>
        /// The top entry is the page currently shown. NavigateToAsync pushes onto it, GoBackAsync
        /// pops it, and RefreshAsync rebuilds the frame from the top entry with its original
        /// parameter.
        /// </summary>
        private readonly Stack<KeyValuePair<string, object>> _history = new Stack<KeyValuePair<string, object>>();

        public NavigatorService(IServiceProvider serviceProvider, IDispatcher currentDispatcherWrapper, IMessenger messenger, IShellService shellService, ICustomization customization)
        {
            _serviceProvider = serviceProvider;
            _dispatcher = currentDispatcherWrapper;
            _messenger = messenger;
            _shellService = shellService;
            _customization = customization;
        }

        #region NavigationServiceMethods

        /// <summary>
        /// Refreshes the currently selected page.
        /// </summary>
        public async Task RefreshAsync()
        {
            lock (_syncroot)
            {
                // Needs at least one history entry, because the page to rebuild comes from the top
                // of the stack.
                if (_isNavigating || _history.Count < 1 || MainWindow is null)
                {
                    return;
                }

                _isNavigating = true;
            }

            try
            {
                var currentPage = _history.Peek();
                // True for a plain refresh. False after GoBackAsync has popped, because
                // CurrentPageKey still holds the page being left.
                var isSamePage = currentPage.Key == CurrentPageKey;

                var previousContent = GetMainWindowContent();
                StopBackgroundWork(previousContent);

                // For the same key the old content goes to standby before activation. If the
                // container returns the same instance for that key, a later Standby would put the
                // freshly activated page back on standby.
                if (isSamePage)
                {
                    Standby(previousContent);
                }

                // Because of ConfigureAwait(false), the code after this await may run off the UI
                // thread. SetMainWindowContent handles that by marshalling to the dispatcher.
                var newContent = await GetAndActivateAsync(currentPage.Key, currentPage.Value).ConfigureAwait(false);
                SetMainWindowContent(newContent);
                CurrentPageKey = currentPage.Key;

                // For a different page, the old content stays active until the new content has
                // replaced it in the frame.
                if (!isSamePage)
                {
                    Standby(previousContent);
                }
            }
            finally
            {
                // Sent even when activation throws. In that case it carries the unchanged
                // CurrentPageKey.
                _messenger.Send(new NavigationMessage(CurrentPageKey, NavigationEvent.PageChange));
                lock (_syncroot)
                {
                    _isNavigating = false;
                }
            }
        }

        /// <summary>
        /// Goes back to the last page.
        /// </summary>
        public async void GoBack() => await GoBackAsync();

        /// <summary>
        /// Goes back to the last page.
        /// </summary>
        public async Task GoBackAsync()
        {
            lock (_syncroot)
            {
                // Needs two entries so that a page is left to show after the pop. For example,
                // with history A, B (B on top), B is popped and the refresh rebuilds A with its
                // saved parameter.
                if (_isNavigating || _history.Count < 2 || MainWindow is null)
                {
                    return;
                }

                _history.Pop();
            }

            await RefreshAsync();
        }

        /// <summary>
        /// Opens the page with the specified key.
        /// </summary>
        /// <param name="pageKey">The key of the page to be opened</param>
        /// <param name="parameter">An optional parameter the target page</param>
        public async void NavigateTo(string pageKey, object parameter = null)
        {
            lock (_syncroot)
            {
                // A request for the page already shown returns here, even if it comes with a
                // different parameter.
                if (_isNavigating || CurrentPageKey == pageKey || MainWindow is null)
                {
                    return;
                }
            }

            lock (_frameworkElements)
            {
                if (!_frameworkElements.ContainsKey(pageKey))
                {
                    // Since the method is async void, this exception goes to the synchronization
                    // context rather than back to the caller.
                    throw new ArgumentException($"No such control: {pageKey} ", nameof(pageKey));
                }
            }

            await NavigateToAsync(pageKey, parameter);
        }

        /// <summary>
        /// Configures a key and its FrameworkElement.
        /// </summary>
        /// <param name="key">key of the FrameworkElement</param>
        /// <param name="elementType">FrameworkElement</param>
        public void Configure(string key, Type elementType)
        {
            // Dictionary.Add throws on a duplicate key. A key must be configured before any
            // navigation, window or dialog request uses it.
            _frameworkElements.Add(key, elementType);
        }

        /// <summary>
        /// Shows the Window of the specified key.
        /// </summary>
        /// <param name="windowKey">The key of the window to be opened.</param>
        /// <param name="parameter">An optional parameter the target page.</param>
        /// <returns>A task.</returns>
        public async Task ShowWindowAsync(string windowKey, object parameter = null)
        {
            // The element is activated before any window exists. If the element is itself a Window
            // it is used as is; otherwise it is wrapped in a new window that sizes to its content.
            FrameworkElement element = await GetAndActivateAsync(windowKey, parameter);

            Window window;
            // WPF objects belong to the thread that creates them, so the window is built on the
            // dispatcher thread when the caller is elsewhere.
            if (_dispatcher.InvokeRequired())
            {
                window = _dispatcher.Invoke(() =>
                {
                    var newWindow = element as Window ?? new Window()
                    {
                        SizeToContent = SizeToContent.WidthAndHeight,
                        Content = element,
                        Icon = Application.Current.Resources["WindowIcon"] as System.Windows.Media.ImageSource,
                    };
                    newWindow.CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, HelpCommandExecuted));
                    return newWindow;
                });
            }
            else
            {
                window = element as Window
                    ?? new Window()
                    {
                        Content = element,
                        SizeToContent = SizeToContent.WidthAndHeight,
                        Icon = Application.Current.Resources["WindowIcon"] as System.Windows.Media.ImageSource,
                    };
                window.CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, HelpCommandExecuted));
            }

            await _dispatcher.InvokeAsync(() =>
            {
                // The handler stops and stands by the resolved element, not the wrapper window,
                // because the element or its DataContext implements those interfaces.
                window.Closed += (_, _) =>
                {
                    StopBackgroundWork(element);
                    Standby(element);
                };
                window.Show();
                _messenger.Send(new NavigationMessage(windowKey, NavigationEvent.ShowWindow));
            });
        }

        /// <summary>
        /// Shows the Window of the specified key and wait until it will be closed.
        /// </summary>
        /// <param name="windowKey">The key of the window to be opened.</param>
        /// <param name="parameter">An optional parameter the target page.</param>
        /// <returns>A task.</returns>
        public async Task ShowAndWaitForWindowAsync(string windowKey, object parameter = null)
        {
            FrameworkElement element = await GetAndActivateAsync(windowKey, parameter);

            Window window;
            if (_dispatcher.InvokeRequired())
            {
                window = _dispatcher.Invoke(() =>
                {
                    var newWindow = element as Window ?? new Window()
                    {
                        SizeToContent = SizeToContent.WidthAndHeight,
                        Content = element,
                        Icon = Application.Current.Resources["WindowIcon"] as System.Windows.Media.ImageSource,
                    };
                    newWindow.CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, HelpCommandExecuted));
                    return newWindow;
                });
            }
            else
            {
                window = element as Window ?? new Window()
                {
                    Content = element,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    Icon = Application.Current.Resources["WindowIcon"] as System.Windows.Media.ImageSource,
                };
                window.CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, HelpCommandExecuted));
            }

            // Completed by the Closed handler, so the method returns only when the non-modal
            // window has closed.
            var tcs = new TaskCompletionSource();

            await _dispatcher.InvokeAsync(() =>
            {
                window.Closed += (x, y) =>
                {
                    StopBackgroundWork(element);
                    Standby(element);
                    tcs.SetResult();
                };
                window.Show();
                _messenger.Send(new NavigationMessage(windowKey, NavigationEvent.ShowWindow));
            });

            await tcs.Task;
        }

        public async Task<bool?> ShowDialogAsync(string windowKey, string title, object parameter = null)
        {
            FrameworkElement element = await GetAndActivateAsync(windowKey, parameter);
            // The finally block runs after ShowDialog returns, that is, after the dialog has
            // closed, so stop and standby always follow the dialog's lifetime.
            Func<bool?> showDialog = () =>
            {
                try
                {
                    if (element is Window window)
                    {
                        // A blank title leaves whatever title the Window element already has.
                        if (!string.IsNullOrWhiteSpace(title))
                        {
                            window.Title = title;
                        }

                        _messenger.Send(new NavigationMessage(windowKey, NavigationEvent.ShowDialog));
                        window.CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, HelpCommandExecuted));
                        return window.ShowDialog();
                    }
                    else if (element != null)
                    {
                        var derivedWindow = SetWindowsProperties(element, title);
                        _messenger.Send(new NavigationMessage(windowKey, NavigationEvent.ShowDialog));
                        return derivedWindow.ShowDialog();
                    }
                    else
                    {
                        return null;
                    }
                }
                finally
                {
                    StopBackgroundWork(element);
                    Standby(element);
                }
            };

            // ShowDialog blocks until the dialog closes, so this runs it on the dispatcher thread
            // when called from another thread, and returns its result.
            return _dispatcher.InvokeRequired()
                ? _dispatcher.Invoke(showDialog).Value
                : showDialog().Value;
        }

        private Window SetWindowsProperties(FrameworkElement element, string title)
        {
            // The owner is the active application window, or the main window if none is active. If
            // both are missing, the dialog stands alone.
            Window owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
            var window = new Window()
            {
                Owner = owner,
                Content = element,
                Title = title,
                Icon = Application.Current.Resources["WindowIcon"] as System.Windows.Media.ImageSource,
                ShowInTaskbar = owner is null,
            };

            // An unowned dialog shows in the taskbar, is centred on screen, can be resized and
            // gives its content a margin of 10.
            if (owner is null)
            {
                window.SizeToContent = SizeToContent.WidthAndHeight;
                window.ResizeMode = ResizeMode.CanResize;
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                if (window.Content is FrameworkElement content)
                {
                    content.Margin = new Thickness(10);
                }
            }
            else
            {
                // A minimum of 0 is taken as not set. For example, an element with MinWidth 400
                // and MinHeight 0 gives the window MinWidth 400 and the default MinHeight.
                if (element.MinHeight != 0)
                {
                    window.MinHeight = element.MinHeight;
                }

                if (element.MinWidth != 0)
                {
                    window.MinWidth = element.MinWidth;
                }

                window.SizeToContent = SizeToContent.WidthAndHeight;
                window.ResizeMode = ResizeMode.NoResize;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            window.CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, HelpCommandExecuted));
            return window;
        }

        private void HelpCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // A new helper is created on each invocation. It receives the window the binding was
            // added to as sender.
            var installerHelp = new InstallerHelp(_shellService, _customization);
            installerHelp.Help(sender);
        }

        public void CloseDialog(string windowKey, bool? result)
        {
            CloseDialog(windowKey, result, true);
        }

        public void CloseDialog(string windowKey, bool? result, bool closeOnlyActive)
        {
            _dispatcher.Invoke(() =>
            {
                // With closeOnlyActive the candidate is the first active window. Otherwise it is
                // simply the first window in the application's list. When there is no candidate,
                // nothing happens.
                Func<Window, bool> closeCondition = closeOnlyActive ? (w) => w.IsActive : (_) => true;
                var dialog = Application.Current.Windows.OfType<Window>().FirstOrDefault(closeCondition);
                if (dialog is null)
                {
                    return;
                }

                // With a key, the candidate closes only if it matches that key. Without a key, any
                // candidate other than the main window closes.
                if (!string.IsNullOrEmpty(windowKey))
                {
                    CloseDialogByWindowKey(windowKey, result, dialog);
                }
                else if (dialog is not WPF.MainWindow)
                {
                    CloseDialog(dialog, windowKey, result);
                }
            });
        }

        private void CloseDialogByWindowKey(string windowKey, bool? result, Window dialog)
        {
            // Throws KeyNotFoundException for an unconfigured key.
            var frameworkElementType = _frameworkElements[windowKey];

            if (typeof(Window).IsAssignableFrom(frameworkElementType))
            {
                // The exact type must match. A window of a derived type does not count as the
                // keyed window.
                if (dialog.GetType() != frameworkElementType)
                {
                    // if windowKey Windows is not open anymore (e.g. because user closed a known dialog with the closing icon of the window) do nothing.
                    return;
                }

                CloseDialog(dialog, windowKey, result);
                return;
            }

            // Elements that were wrapped by this service are the Content of their wrapper window,
            // so the match is made on the content's type.
            if (dialog.Content?.GetType() == frameworkElementType)
            {
                CloseDialog(dialog, windowKey, result);
            }
        }

        public void SwitchToRunningInstance() => NativeMethods.PostMessage(0xFFFF, NativeMethods.WM_INSTALLER_SHOW, IntPtr.Zero, IntPtr.Zero);
        public void RefreshInstallations() => NativeMethods.PostMessage(0xFFFF, NativeMethods.WM_INSTALLER_REFRESH_INSTALLATIONS, IntPtr.Zero, IntPtr.Zero);

        /// <summary>
        /// Nothing to start. The service works once Configure has been called and the main window
        /// exists.
        /// </summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // When the host stops, the page in the frame gets the same stop and standby calls as a
            // page being navigated away from. The navigation lock is not taken.
            var content = GetMainWindowContent();
            StopBackgroundWork(content);
            Standby(content);
            return Task.CompletedTask;
        }

        #endregion NavigationServiceMethods

        #region private_methods

        /// <summary>
        /// Cached on first non-null lookup. If Application.Current.MainWindow is not yet a
        /// MainWindow, the null is not stored and the next access looks again.
        /// </summary>
        private MainWindow MainWindow => _mainWindow ?? (_mainWindow = _dispatcher.Invoke(() => Application.Current.MainWindow as MainWindow));

        private async Task NavigateToAsync(string pageKey, object parameter)
        {
            lock (_syncroot)
            {
                // Checked again under the lock because NavigateTo releases the lock before this
                // flag is set.
                if (_isNavigating)
                {
                    return;
                }

                _isNavigating = true;
            }

            try
            {
                var previousContent = GetMainWindowContent();
                StopBackgroundWork(previousContent);

                var element = await GetAndActivateAsync(pageKey, parameter).ConfigureAwait(false);
                SetMainWindowContent(element);

                CurrentPageKey = pageKey;
                // Pushed only after activation and content replacement succeed, so a failed
                // activation leaves the history unchanged.
                _history.Push(new KeyValuePair<string, object>(pageKey, parameter));

                Standby(previousContent);
            }
            finally
            {
                _messenger.Send(new NavigationMessage(CurrentPageKey, NavigationEvent.PageChange));
                lock (_syncroot)
                {
                    _isNavigating = false;
                }
            }
        }

        private void SetMainWindowContent(object content)
        {
            // Callers may be on a thread-pool thread after ConfigureAwait(false), so the frame is
            // always set on the application dispatcher. If there is no main window, nothing is
            // set.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (MainWindow != null)
                {
                    MainWindow.MainFrame.Content = content;
                }
            });
        }

        private object GetMainWindowContent()
        {
            // Returns null when the application, its dispatcher, the main window or its frame is
            // missing.
            return Application.Current?.Dispatcher?.Invoke(() => MainWindow?.MainFrame?.Content);
        }

        private void CloseDialog(Window dialog, string windowKey, bool? result)
        {
            // DialogResult may only be set on a window shown with ShowDialog, so this path expects
            // a modal dialog.
            dialog.DialogResult = result;
            dialog.Close();
            _messenger.Send(new NavigationMessage(windowKey, NavigationEvent.CloseDialog));
        }

        private static void Standby(object obj)
        {
            // The DataContext, usually the view model, is read on the element's own dispatcher and
            // takes priority over the element itself. A non-element is cast directly, and if
            // nothing implements the interface, nothing happens.
            var standby = obj is not FrameworkElement element
                ? obj as IActivatable
                : element.Dispatcher.Invoke(() => element.DataContext as IActivatable) ?? obj as IActivatable;

            standby?.Standby();
        }

        private static void StopBackgroundWork(object obj)
        {
            // Looks up IStopBackgroundWork in the same order as Standby: DataContext first, then
            // the element, and direct casting for non-elements.
            var stopBackgroundWork = obj is not FrameworkElement element
                ? obj as IStopBackgroundWork
                : element.Dispatcher.Invoke(() => element.DataContext as IStopBackgroundWork) ?? obj as IStopBackgroundWork;

            stopBackgroundWork?.StopBackgroundWork();
        }

        private async Task<FrameworkElement> GetAndActivateAsync(string key, object parameter = null)
        {
            // GetRequiredService throws if the type is not registered. A resolved object that is
            // not a FrameworkElement becomes null, and null is returned without activation.
            var element = _dispatcher.InvokeRequired() ?
                _dispatcher.Invoke(() => _serviceProvider.GetRequiredService(_frameworkElements[key]) as FrameworkElement)
                : _serviceProvider.GetRequiredService(_frameworkElements[key]) as FrameworkElement;

            void SetViewModelInDataContext(FrameworkElement element)
            {
                if (element.DataContext == null)
                {
                    element.DataContext = parameter;
                }
            }

            // An activatable DataContext or element receives the parameter through ActivateAsync.
            // Otherwise the parameter becomes the DataContext, but only when none is set. For
            // example, a bare view resolved with parameter X gets DataContext X.
            if (element is not null)
            {
                var activatable = _dispatcher.InvokeRequired() ? _dispatcher.Invoke(() => GetActivatableFromElement(element)) : GetActivatableFromElement(element);
                if (activatable is not null)
                {
                    await activatable.ActivateAsync(parameter);
                }
                else if (_dispatcher.InvokeRequired())
                {
                    _dispatcher.Invoke(() => SetViewModelInDataContext(element));
                }
                else
                {
                    SetViewModelInDataContext(element);
                }
            }

            return element;
        }

        internal static IActivatable GetActivatableFromElement(FrameworkElement element)
        {
            // The DataContext is preferred, so a view with an activatable view model is never
            // activated as itself.
            return (element.DataContext as IActivatable) ?? (element as IActivatable);
        }

        #endregion private_methods
    }
}
