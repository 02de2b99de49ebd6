// Stand-in for MaterialDesignThemes.Wpf (the MaterialDesignThemes package is not served here): a Snackbar that shows
// the messages of its SnackbarMessageQueue one after the other, and the queue itself.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsPrefix("http://materialdesigninxaml.net/winfx/xaml/themes", "materialDesign")]

namespace MaterialDesignThemes.Wpf
{
    public interface ISnackbarMessageQueue
    {
        void Enqueue(object content);
    }

    /// <summary>
    /// Holds messages until a Snackbar shows them, each for the message duration, on the given dispatcher.
    /// </summary>
    public class SnackbarMessageQueue : ISnackbarMessageQueue
    {
        private readonly Queue<object> _pending = new();
        private readonly Dispatcher _dispatcher;
        private Snackbar _snackbar;
        private bool _showing;

        public SnackbarMessageQueue(TimeSpan messageDuration, Dispatcher dispatcher)
        {
            MessageDuration = messageDuration;
            _dispatcher = dispatcher;
        }

        public TimeSpan MessageDuration { get; }

        public void Enqueue(object content)
        {
            _dispatcher.BeginInvoke(() =>
            {
                _pending.Enqueue(content);
                ShowNext();
            });
        }

        internal void Attach(Snackbar snackbar)
        {
            _snackbar = snackbar;
            _dispatcher.BeginInvoke(ShowNext);
        }

        private void ShowNext()
        {
            if (_showing || _snackbar == null || _pending.Count == 0)
            {
                return;
            }

            _showing = true;
            _snackbar.Show(_pending.Dequeue());
            var timer = new DispatcherTimer(MessageDuration, DispatcherPriority.Normal, (s, _) =>
            {
                ((DispatcherTimer)s).Stop();
                _snackbar.Hide();
                _showing = false;
                ShowNext();
            }, _dispatcher);
            timer.Start();
        }
    }

    /// <summary>
    /// A bar that shows the current message of its MessageQueue and is hidden while there is none.
    /// </summary>
    public class Snackbar : ContentControl
    {
        public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
            nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
            new PropertyMetadata(null, (d, e) => (e.NewValue as SnackbarMessageQueue)?.Attach((Snackbar)d)));

        public Snackbar()
        {
            Visibility = Visibility.Collapsed;
            VerticalAlignment = VerticalAlignment.Bottom;
            HorizontalAlignment = HorizontalAlignment.Center;
        }

        public SnackbarMessageQueue MessageQueue
        {
            get => (SnackbarMessageQueue)GetValue(MessageQueueProperty);
            set => SetValue(MessageQueueProperty, value);
        }

        internal void Show(object content)
        {
            Content = content;
            Visibility = Visibility.Visible;
        }

        internal void Hide()
        {
            Content = null;
            Visibility = Visibility.Collapsed;
        }
    }
}
