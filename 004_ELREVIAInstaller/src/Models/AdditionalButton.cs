/*
 * Holds a named button whose Enabled flag raises PropertyChanged on every set, even an unchanged
 * one, so bound views and the constructor's handler can react.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ELREVIA.Installer.Models
{
    public class AdditionalButton : INotifyPropertyChanged
    {
        private bool _enabled;

        public string DisplayName { get; set; }
        public string Name { get; set; }
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; OnPropertyChanged(nameof(Enabled)); }
        }
        public object Command { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
        public AdditionalButton(string name, bool enabled, PropertyChangedEventHandler propertyChangedEventHandler)
        {
            Name = name;
            // Runs before the handler is attached, so setting the initial value notifies no one.
            Enabled = enabled;
            PropertyChanged += propertyChangedEventHandler;
        }
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
