/*
 * Holds a choice prompt for binding: fixed info text, an array of key/value pairs to pick from,
 * and the currently selected key, which raises change notifications when set.
 */
using System.Collections.Generic;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed class ChoiceViewModel : ViewModelBase
    {
        private string _selectedKey;
        private readonly string _infoText;

        public string SelectedKey
        {
            get { return _selectedKey; }
            set { SetProperty(ref _selectedKey, value); }
        }

        public string InfoText
        {
            get { return _infoText; }
            init { SetProperty(ref _infoText, value); }
        }

        public KeyValuePair<string, string>[] Choices { get; init; }    
    }
}
