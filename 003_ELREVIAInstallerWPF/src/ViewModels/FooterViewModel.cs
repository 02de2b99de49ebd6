using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Messages;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using ELREVIA.Installer.WPF.Utils;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public class FooterViewModel : ViewModelBase, IFooterViewModel
    {
        private readonly IShellService _shellService;
        private string _currentStatus;
        private ObservableTask _backgroundTask;
        public ICommand CancelTaskCommand { get; }
        public string CurrentStatusOfBackgroundTask
        {
            get => _currentStatus; private set => SetProperty(ref _currentStatus, value);
        }
        public ICommand RestartCommand { get; }
        public string Copyright { get; }
        public bool IsElevated { get; }

        public ObservableTask BackgroundTask
        {
            get => _backgroundTask;
            private set => SetProperty(ref _backgroundTask, value);
        }

        public FooterViewModel(IMessenger messenger, IShellService shellService, ICustomization customization)
            : base(messenger)
        {
            _shellService = shellService;
            IsElevated = _shellService.IsElevated();

            var asm = typeof(FooterViewModel).Assembly;
            if (customization.HasValue("App", "CopyrightText") && customization.TryGetValue("App", "CopyrightText", out string copyrightText))
            {
                Copyright = copyrightText;
            }
            else
            {
                var attrib = asm.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), true);
                if (attrib.Length == 1)
                {
                    Copyright = ((AssemblyCopyrightAttribute)attrib[0]).Copyright;
                }
            }

            RestartCommand = new AsyncCommand(RestartWithAdminRights);
            CancelTaskCommand = new RelayCommand(CancelTask);
            // Each BackgroundTaskMessage received after construction replaces the tracked task.
            Messenger.Register<BackgroundTaskMessage>(this, OnBackgroundTaskMessage);
        }

        private void CancelTask()
        {
            // Cancellation is requested only when the task allows it and none has been requested
            // yet, so repeated clicks request it once.
            if (BackgroundTask is { CanCancel: true })
            {
                if (!BackgroundTask.CancellationToken.IsCancellationRequested)
                {
                    BackgroundTask.Cancel();
                }
            }
        }

        private void OnBackgroundTaskMessage(object sender, BackgroundTaskMessage msg)
        {
            if (msg == null)
            {
                return;
            }
            BackgroundTask = msg.BackgroundTask;
            // Each progress report becomes a status line formatted from the current and maximum
            // value, for example 3 and 10.
            BackgroundTask.Progress.Subscribe(x =>
            {
                CurrentStatusOfBackgroundTask = string.Format(Resources._0Of1, x.Value, x.MaxValue);
            });
            // The continuation runs whatever the outcome, success, fault or cancellation, and
            // clears the task and status so the footer shows no task.
            msg.BackgroundTask.Task.ContinueWith(_ =>
            {
                BackgroundTask = null;
                CurrentStatusOfBackgroundTask = null;
            });
        }

        [ExcludeFromCodeCoverage]
        private Task RestartWithAdminRights()
        {
            // Runs off the calling thread; any failure to start the elevated instance is swallowed
            // and the current app stays open.
            return Task.Run(() =>
                   {
                       try
                       {
                           var res = _shellService.StartSelfElevated(GetFormattedCommandlineArgs());
                           if (res)
                           {
                               Messenger.Send(new CloseAppMessage());
                           }
                       }
                       catch
                       {
                           // ignore
                       }
                   });
        }


        [ExcludeFromCodeCoverage]
        private static string GetFormattedCommandlineArgs()
        {
            var args = Environment.GetCommandLineArgs().Skip(1);
            var sb = new StringBuilder();
            foreach (var argument in args)
            {
                // remove rerunAs-Argument since it is added automatically
                if (argument == "--rerunAs")
                    continue;

                // Bare flags stay as they are, option values get quoted and positional arguments
                // are quoted whole; for example --silent --mode=quiet file becomes --silent
                // --mode="quiet" "file" --rerunAs. Splitting stops at the first '=', so --a=b=c
                // becomes --a="b=c".
                if (!argument.Contains('=') && argument.StartsWith("--"))
                {
                    sb.Append($"{argument} ");
                }
                else if (argument.StartsWith("--"))
                {
                    var split = argument.Split('=', 2);
                    sb.Append($"{split[0]}=\"{split[1]}\" ");
                }
                else
                {
                    sb.Append($"\"{argument}\" ");
                }
            }
            sb.Append("--rerunAs");
            return sb.ToString();
        }
    }
}
