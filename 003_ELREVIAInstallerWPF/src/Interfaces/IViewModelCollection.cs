using System.Collections.Generic;
using System.Collections.ObjectModel;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.ViewModels.Interfaces;
using ELREVIA.Installer.WPF.Utils;

namespace ELREVIA.Installer.WPF.Interfaces
{
    /// <summary>
    /// Observes a source of models and exposes them as a read-only bindable list; Cleanup releases
    /// the subscription.
    /// </summary>
    public interface IViewModelCollection<TModel> : System.IObserver<TModel>, ICleanup
    {
        /// <summary>
        /// Gets the number of <typeparamref name="TModel"/> in the source.
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Gets the view model collection.
        /// </summary>
        ReadOnlyObservableCollection<TModel> Items { get; }

        /// <summary>
        /// Gets and sets the selected item if any.
        /// </summary>
        TModel SelectedItem { get; set; }

        /// <summary>
        /// Gets whether this observable view model connection has finished initializing.
        /// </summary>
        bool IsCompleted { get; }

        /// <summary>
        /// Initializes the view model collection.
        /// </summary>
        /// <param name="source">The source to use.</param>
        /// <param name="onCompleted">An optional continuation for when the collection has completed.</param>
        void Initialize(System.IObservable<TModel> source, System.Action onCompleted = null);

        /// <summary>
        /// Synchronous overload; a null source is allowed by the default.
        /// </summary>
        void Initialize(IEnumerable<TModel> source = null);

        /// <summary>
        /// Raised with the old and new selection when SelectedItem changes.
        /// </summary>
        event System.Action<CommunityToolkit.Mvvm.Messaging.Messages.PropertyChangedMessage<TModel>> SelectedItemChanged;

        void Add(TModel item);

        bool Remove(TModel item);

        void Replace(TModel oldValue, TModel value);

        void Clear();

        /// <summary>
        /// Ordering applied to Items; null leaves the insertion order.
        /// </summary>
        System.Comparison<TModel> Comparison { get; set; }

        /// <summary>
        /// Holds the failure text once the source reports an error.
        /// </summary>
        string Error { get; }

        /// <summary>
        /// UI thread access; changes to Items must run through it.
        /// </summary>
        IDispatcher Dispatcher { get; }
    }
}
