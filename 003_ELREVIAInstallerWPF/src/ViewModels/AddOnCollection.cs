/*
 * Keeps a list of add-on view models, fed from an observable stream or a plain sequence, and shows
 * them through a WPF ListCollectionView that filters by tags and search text and sorts by name.
 * Initialize turns on the load indicator and can start a one-shot timeout timer. The first
 * incoming item, completion, error or Clear turns the indicator off again. After an error, a
 * one-shot retry timer calls the supplied retry action, but only if the list is still empty and
 * still has an error. The tri-state "all" checkbox selects or clears every visible selectable
 * item, single selection changes recompute it, and both paths raise AddOnSelectionChangedEvent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Utils;
using CommunityToolkit.Mvvm.Input;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed class AddOnCollection : ViewModelCollection<AddOnDetailViewModel>
    {
        /// <summary>
        /// When true, OnNext keeps one item per add-on id: the one with the highest InitialVersion
        /// seen so far.
        /// </summary>
        private bool _filterByNewestVersion;
        private bool _showLoadIndicator;

        /// <summary>
        /// One-shot timer that hides the load indicator if nothing arrives within the timeout.
        /// Timeout() disposes it and resets it to null, so a non-null value means it is still
        /// pending.
        /// </summary>
        private System.Timers.Timer? _timer;
        private System.Timers.Timer? _retryTimer;
        /// <summary>
        /// The interval and the action stay at default and null until SetRetryOnError gets both of
        /// them, and RetryIfNecessary does nothing until then.
        /// </summary>
        private TimeSpan _retryInterval;
        private Action<AddOnCollection>? _retryAction;

        private string _searchText;

        private CollectionView _collectionView;

        public string SearchText
        {
            get => _searchText;
            set
            {
                // The order matters here: the text is stored first, the view filter is rebuilt
                // from it, and then the all-checkbox is recomputed because the set of visible
                // items has changed.
                SetProperty(ref _searchText, value);
                UpdateCollectionView();
                AddOnSelectionChangedCommand.Execute(null);
            }
        }

        public CollectionView CollectionView
        {
            get => _collectionView;
            private set
            {
                _collectionView = value;
                OnPropertyChanged(nameof(CollectionView));
            }
        }

        private bool _tagPopUpIsOpen;

        public bool TagPopUpIsOpen
        {
            get => _tagPopUpIsOpen;
            set
            {
                // Tags are merged before the flag is set, so the popup opens with the current
                // tags.
                if (value)
                {
                    ReloadTags();
                }

                SetProperty(ref _tagPopUpIsOpen, value);
            }
        }

        public ObservableCollection<PackageTagModel> PackageTags { get; init; } = new();

        public ICommand SelectedTagsChangedCommand { get; }

        public AddOnCollection(IDispatcher currentDispatcherWrapper, ISettingsProvider settingsProvider) : base(currentDispatcherWrapper)
        {
            AddOnSelectionChangedCommand = new RelayCommand(AddOnSelectionChanged);

            SortDescendingCommand = new RelayCommand(SortDescending);
            SortAscendingCommand = new RelayCommand(SortAscending);

            // The view is created through the dispatcher so that it belongs to that dispatcher's
            // thread. Later view work is also marshalled through Dispatcher.Invoke.
            Dispatcher.Invoke(() => CollectionView = new ListCollectionView(Items));

            SelectedTagsChangedCommand = new RelayCommand(SelectedTagsChanged);

            _settingsProvider = settingsProvider;
        }

        public void Initialize(IObservable<AddOnDetailViewModel> source, bool filterByNewestVersion, TimeSpan timeout = default, Action? onCompleted = null)
        {
            _filterByNewestVersion = filterByNewestVersion;
            Initialize(source, onCompleted);
            ShowLoadIndicator = true;

            // A zero (default) timeout starts no timer. The indicator then stays on until the
            // first item, completion, error or Clear.
            if (timeout != default)
            {
                _timer = new System.Timers.Timer(timeout.TotalMilliseconds) { AutoReset = false };
                _timer.Elapsed += (s, e) => Timeout();
                _timer.Start();
            }

            ResetFilters();
        }

        public void Initialize(IEnumerable<AddOnDetailViewModel> source, bool filterByNewestVersion)
        {
            _filterByNewestVersion = filterByNewestVersion;
            // This overload shows no load indicator and starts no timeout timer.
            Initialize(source);
            ResetFilters();
        }

        public void SetRetryOnError(TimeSpan interval = default, Action<AddOnCollection>? retryAction = null)
        {
            // A call without both arguments cancels any pending retry but leaves the earlier
            // interval and action stored, so retries stay enabled.
            StopRetryTimer();

            if (interval != default && retryAction != null)
            {
                _retryInterval = interval;
                _retryAction = retryAction;
            }
        }

        private Predicate<AddOnDetailViewModel>? _filterFunction;

        /// <summary>
        /// The predicate is checked only in OnNext against incoming items. Items already in the
        /// list are not checked again.
        /// </summary>
        public void SetFilter(Predicate<AddOnDetailViewModel> filterFunction)
        {
            _filterFunction = filterFunction;
        }

        public bool ShowLoadIndicator
        {
            get => _showLoadIndicator;
            internal set => SetProperty(ref _showLoadIndicator, value);
        }

        /// <summary>
        /// This yields only items that pass the current view filter and have CanSelectAddOn set.
        /// The Where query is lazy, so each enumeration reads the view again.
        /// </summary>
        private IEnumerable<AddOnDetailViewModel>? ItemsAffectedByAllCheckBox => CollectionView
            ?.Dispatcher.Invoke(() => CollectionView.Cast<AddOnDetailViewModel>().Where(x => x.CanSelectAddOn));

        public ICommand AddOnSelectionChangedCommand { get; }

        public event EventHandler? AddOnSelectionChangedEvent;

        /// <summary>
        /// The state is true when all are selected, false when none are, and null when the
        /// selection is mixed.
        /// </summary>
        private bool? _allCheckBoxState = false;

        public event EventHandler? FilterTagChangedEvent;

        public bool? AllCheckboxState
        {
            get => _allCheckBoxState;
            set
            {
                // A null coming from the UI is stored as false, so clicking the box while it is
                // indeterminate clears the selection.
                SetProperty(ref _allCheckBoxState, value ?? false);
                HandleCheckBoxSwitch();
            }
        }

        public override void OnNext(AddOnDetailViewModel value)
        {
            // When an item arrives, the pending timeout is cancelled and the load indicator is
            // hidden.
            if (_timer != null)
            {
                Timeout();
            }

            StopRetryTimer();

            // An item is dropped only when the filter returns false. With no filter set, every
            // item is accepted.
            if (_filterFunction?.Invoke(value) == false)
            {
                return;
            }

            if (_filterByNewestVersion)
            {
                var found = Items.FirstOrDefault(i => i.Key.Id.Value.Equals(value.Key.Id.Value));

                if (found != null)
                {
                    // Because the comparison is >=, an existing 1.2 is replaced by an incoming 1.3
                    // or by another 1.2, while an incoming 1.1 is ignored.
                    if (value.InitialVersion >= found.InitialVersion)
                    {
                        // Replace the Same-Id-Item by the newer Version:
                        Replace(found, value);
                    }
                }
                else
                {
                    base.OnNext(value);
                }
            }
            else
            {
                base.OnNext(value);
            }
        }

        public override void OnCompleted()
        {
            // The checkbox state is recomputed against the fully loaded list before the base class
            // completes.
            AddOnSelectionChanged();

            Timeout();
            StopRetryTimer();

            base.OnCompleted();
        }

        public override void OnError(Exception error)
        {
            Timeout();
            base.OnError(error);

            // This schedules a retry check after the base error handling has run.
            RetryIfNecessary();
        }

        public override void Clear()
        {
            Timeout();
            StopRetryTimer();
            base.Clear();
        }

        private void Timeout()
        {
            ShowLoadIndicator = false;

            _timer?.Dispose();
            _timer = null;
        }

        private void StopRetryTimer()
        {
            _retryTimer?.Dispose();
            _retryTimer = null;
        }

        private void RetryIfNecessary()
        {
            StopRetryTimer();

            if (_retryInterval != default && _retryAction != null)
            {
                _retryTimer = new System.Timers.Timer(_retryInterval.TotalMilliseconds) { AutoReset = false };
                _retryTimer.Elapsed += (s, e) =>
                {
                    // The handler runs on a timer thread. It retries only if no items have arrived
                    // since the error and the error is still present.
                    if (Count < 1 && Error != null)
                    {
                        _retryAction?.Invoke(this);
                    }
                };
                _retryTimer.Start();
            }
        }

        private void HandleCheckBoxSwitch()
        {
            if (_allCheckBoxState is true)
            {
                CollectionView?.Dispatcher.Invoke(() =>
                {
                    foreach (var vm in ItemsAffectedByAllCheckBox)
                    {
                        vm.IsSelected = true;
                    }
                });
            }
            else
            {
                CollectionView?.Dispatcher.Invoke(() =>
                {
                    foreach (var vm in ItemsAffectedByAllCheckBox)
                    {
                        vm.IsSelected = false;
                    }
                });
            }

            AddOnSelectionChangedEvent?.Invoke(this, EventArgs.Empty);
        }

        internal Predicate<object> CurrentFilter()
        {
            // This combines three rules. Every exclusive tag must be on the add-on, any excluded
            // tag hides a valid add-on, and a non-empty search text must appear in the name,
            // ignoring case. For example, exclusive tags {A, B} and add-on tags {A} give false.
            // The tag lists are rebuilt for every item the view tests.
            Predicate<object> CurrentFilter = (x) =>
            {
                var vm = (AddOnDetailViewModel)x;

                var result = true;

                //Exclusive Tags
                var ExclusiveTags = PackageTags.Where(y => y.Exclusive).Select(y => y.Tag).ToList();

                if (ExclusiveTags.Count > 0)
                {
                    result = ExclusiveTags.TrueForAll(exclusiveTag => vm.AddOn?.Tags?.Contains(exclusiveTag) == true);

                    if (!result)
                    {
                        return false;
                    }
                }

                //Exculded Tags
                var excludedTags = PackageTags.Where(y => y.Excluded).Select(y => y.Tag).ToList();

                // The excluded-tag rule applies only to valid add-ons. Invalid ones carrying an
                // excluded tag are still shown.
                if (vm.IsValidAddOn && vm.AddOn?.Tags?.Any(y => excludedTags.Contains(y)) == true)
                {
                    return false;
                }
                

                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    // While a search text is set, invalid add-ons are always hidden.
                    result = vm.IsValidAddOn ? vm.AddOn?.Name?.Contains(SearchText, StringComparison.InvariantCultureIgnoreCase) == true : false;
                    
                    if (!result)
                    {
                        return false;
                    }


               }

                return true;
            };

            return CurrentFilter;
        }

        private void ResetFilters()
        {
            AscendingButtonSelected = false;
            DescendingButtonSelected = false;

            // This checks the whole list rather than the view. An empty list gives false.
            _allCheckBoxState = Items.Any() && Items.All(x => x.IsSelected);
            OnPropertyChanged(nameof(AllCheckboxState));

            // Assigning the property instead of the field also rebuilds the view filter and
            // recomputes the checkbox.
            SearchText = string.Empty;

            Dispatcher.Invoke(() =>
            {
                PackageTags.Clear();
                OnPropertyChanged(nameof(PackageTags));
            });
        }

        private void UpdateCollectionView()
        {
            CollectionView?.Dispatcher.Invoke(() =>
            {
                // Assigning a new predicate makes the view evaluate the items again.
                CollectionView.Filter = CurrentFilter();

                if (CollectionView is ICollectionViewLiveShaping liveShaping)
                {
                    liveShaping.LiveFilteringProperties.Add(nameof(AddOnDetailViewModel.Name));
                    liveShaping.IsLiveFiltering = true;
                }
            });
        }

        public void ReloadTags()
        {
            Dispatcher.Invoke(() => {

                // Tags are only ever added here, never removed. The comparison with existing tags
                // uses string Equals, so it is case-sensitive.
                foreach (var tag in Items.SelectMany(x => x.AddOn?.Tags ?? new List<string>()).Distinct())
                {
                    if (!PackageTags.Any(x => x.Tag.Equals(tag)))
                    {
                        PackageTagModel model = new(tag, _settingsProvider);
                        PackageTags.Add(model);
                        model.SetTag(tag);
                    }
                }
                UpdateCollectionView();
                AddOnSelectionChangedCommand.Execute(null);
                OnPropertyChanged(nameof(PackageTags));
            });
        }

        private void AddOnSelectionChanged()
        {
            // With visible selectable items {x selected, y selected} the result is true. With {x
            // selected, y not} it is null. With none selected, or no selectable items at all, it
            // is false, because All over an empty sequence is true.
            var computedState = CollectionView?.Dispatcher.Invoke(() => ItemsAffectedByAllCheckBox?.Any() == true && ItemsAffectedByAllCheckBox?.All(x => x.IsSelected) == true);

            if (computedState ?? false)
            {
                _allCheckBoxState = true;
            }
            else
            {
                computedState = CollectionView?.Dispatcher.Invoke(() => ItemsAffectedByAllCheckBox?.All(x => x.IsSelected == false) == true);
                _allCheckBoxState = (computedState ?? false) ? false : null;
            }

            OnPropertyChanged(nameof(AllCheckboxState));
            AddOnSelectionChangedEvent?.Invoke(this, EventArgs.Empty);
        }

        public ICommand SortDescendingCommand { get; }

        public ICommand SortAscendingCommand { get; }

        public bool AscendingButtonSelected
        {
            get => _ascendingButtonSelected;
            set => SetProperty(ref _ascendingButtonSelected, value);
        }

        public bool DescendingButtonSelected
        {
            get => _descendingButtonSelected;
            set => SetProperty(ref _descendingButtonSelected, value);
        }

        private bool _descendingButtonSelected;
        private bool _ascendingButtonSelected;
        private readonly ISettingsProvider _settingsProvider;

        /// <summary>
        /// Each sort replaces any earlier sort description, so only one direction on Name is ever
        /// active. The Ascending and Descending button flags are not changed here.
        /// </summary>
        private void SortDescending() => Dispatcher.Invoke(() =>
            {
                CollectionView?.SortDescriptions.Clear();
                CollectionView?.SortDescriptions.Add(new SortDescription(nameof(AddOnDetailViewModel.Name), ListSortDirection.Descending));

                if (CollectionView is ICollectionViewLiveShaping liveShaping && liveShaping.CanChangeLiveSorting)
                {
                    liveShaping.LiveSortingProperties.Add(nameof(AddOnDetailViewModel.Name));
                    liveShaping.IsLiveSorting = true;
                }
            });

        /// <summary>
        /// This is the same as SortDescending but with ascending order.
        /// </summary>
        private void SortAscending() => Dispatcher.Invoke(() =>
            {
                CollectionView?.SortDescriptions.Clear();
                CollectionView?.SortDescriptions.Add(new SortDescription(nameof(AddOnDetailViewModel.Name), ListSortDirection.Ascending));

                if (CollectionView is ICollectionViewLiveShaping liveShaping && liveShaping.CanChangeLiveSorting)
                {
                    liveShaping.LiveSortingProperties.Add(nameof(AddOnDetailViewModel.Name));
                    liveShaping.IsLiveSorting = true;
                }
            });

        private void SelectedTagsChanged()
        {
            // A tag toggle rebuilds the filter, recomputes the checkbox for the new visible set,
            // and then notifies listeners.
            UpdateCollectionView();
            AddOnSelectionChangedCommand.Execute(null);
            OnPropertyChanged(nameof(PackageTags));
            FilterTagChangedEvent?.Invoke(this, EventArgs.Empty);
        }
    }
}
