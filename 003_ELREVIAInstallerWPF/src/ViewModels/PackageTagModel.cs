/*
 * Backs one package tag's filter toggle, keeping two mutually exclusive flags, Excluded and
 * Exclusive, in step with a per-tag string in the settings' FilterTags dictionary. Each setter
 * first stores the chosen mode through UpdateFilterTagSetting, then re-reads that entry so the
 * flag follows what the settings hold, and clears the opposite flag. SetTag applies a stored mode
 * by passing it through those setters.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using System.Collections.Generic;

namespace ELREVIA.Installer.WPF.ViewModels

{

    public class PackageTagModel : ViewModelBase
    {
        private readonly ISettingsProvider _settingsProvider;

        private bool _excluded;

        private bool _exclusive;

        /// <summary>
        /// These strings are both the stored values and the property names used in change
        /// notifications.
        /// </summary>
        private const string ExcludedValue = "Excluded";

        private const string ExclusiveValue = "Exclusive";

        public PackageTagModel(string tag, ISettingsProvider settingsProvider)
        {
            _settingsProvider = settingsProvider;
            Tag = tag;
        }

        public string Tag { get; }

        public bool Excluded
        {
            get => _excluded;
            set
            {
                // Picks the string to store: empty when neither flag stays on, otherwise the flag
                // that stays on; for example, value false while Exclusive is true stores
                // Exclusive.
                UpdateFilterTagSetting(!value && !Exclusive ? string.Empty : value ? ExcludedValue : ExclusiveValue);

                // A stored entry overrides the incoming value, and an entry holding an empty
                // string reads back as false.
                if (_settingsProvider.GetSettings(null).FilterTags.TryGetValue(Tag, out string? val))
                {
                    value = val == ExcludedValue;
                }

                SetProperty(ref _excluded, value, ExcludedValue);
                if (Exclusive)
                {
                    // Clears the backing field directly, so the Exclusive setter and its settings
                    // write do not run.
                    _exclusive = false;
                    OnPropertyChanged(ExclusiveValue);
                }
            }
        }

        public bool Exclusive
        {
            get => _exclusive;
            set
            {
                UpdateFilterTagSetting(!value && !Excluded ? string.Empty : value ? ExclusiveValue : ExcludedValue);

                if (_settingsProvider.GetSettings(null).FilterTags.TryGetValue(Tag, out string? val))
                {
                    value = val == ExclusiveValue;
                }

                SetProperty(ref _exclusive, value, ExclusiveValue);
                if (Excluded)
                {
                    _excluded = false;
                    OnPropertyChanged(ExcludedValue);
                }
            }
        }

        public void SetTag(string tag)
        {
            // Flags change only when the tag has a stored entry; a missing dictionary or key
            // leaves both flags unchanged.
            if (_settingsProvider.GetSettings(null).FilterTags != null && _settingsProvider.GetSettings(null).FilterTags.TryGetValue(tag, out string? val))
            {
                switch (val)
                {
                    case ExcludedValue:
                        Excluded = true;
                        break;
                    case ExclusiveValue:
                        Exclusive = true;
                        break;
                    default:
                        Exclusive = false;
                        Excluded = false;
                        break;
                }
            }
        }

        private void UpdateFilterTagSetting(string value)
        {
            _settingsProvider.UpdateSettings(delegate (Settings s)
            {
                if (s.FilterTags == null)
                {
                    s.FilterTags = new Dictionary<string, string>();
                }

                // An existing key with an empty value is removed, but a missing key is added even
                // when the value is empty.
                if (s.FilterTags.TryGetValue(Tag, out _))
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        s.FilterTags.Remove(Tag);
                    }
                    else
                    {
                        s.FilterTags[Tag] = value;
                    }
                }
                else
                {
                    s.FilterTags.Add(Tag, value);
                }

                return true;
            }, null);
        }
    }
}
