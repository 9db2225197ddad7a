// A small stand-in for ReactiveUI 6.x (CreateDerivedCollection, IReactiveDerivedList), written from
// its callers here, handing on to System.Reactive 3.1.1.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace ReactiveUI
{
    /// <summary>
    /// A read-only list kept in step with a source collection. Disposing it stops the updates.
    /// </summary>
    public interface IReactiveDerivedList<T> : IReadOnlyReactiveList<T>, IDisposable
    {
    }

    public static class ReactiveCollectionMixins
    {
        /// <summary>
        /// A live projection of the source: only items passing filter, each mapped through selector,
        /// in source order or, with an orderer, sorted by it. Source collection events update it at
        /// once; a property change of a source item (reported on the source's ItemChanged while its
        /// change tracking is on) re-checks that item; each signalReset value rebuilds it whole.
        /// </summary>
        public static IReactiveDerivedList<TNew> CreateDerivedCollection<T, TNew, TDontCare>(this IEnumerable<T> This,
            Func<T, TNew> selector, Func<T, bool> filter = null, Func<TNew, TNew, int> orderer = null,
            IObservable<TDontCare> signalReset = null)
        {
            var reset = signalReset?.Select(_ => Unit.Default);
            return new ReactiveDerivedCollection<T, TNew>(This, selector, filter, orderer, reset);
        }

        public static IReactiveDerivedList<TNew> CreateDerivedCollection<T, TNew>(this IEnumerable<T> This,
            Func<T, TNew> selector, Func<T, bool> filter = null, Func<TNew, TNew, int> orderer = null)
        {
            return new ReactiveDerivedCollection<T, TNew>(This, selector, filter, orderer, null);
        }
    }

    internal sealed class ReactiveDerivedCollection<TSource, TValue> : ReactiveList<TValue>, IReactiveDerivedList<TValue>
    {
        private readonly IEnumerable<TSource> _source;
        private readonly Func<TSource, TValue> _selector;
        private readonly Func<TSource, bool> _filter;
        private readonly Func<TValue, TValue, int> _orderer;
        // The source as last seen, so removals can be matched after the source has changed.
        private readonly List<TSource> _sourceCopy = new List<TSource>();
        // For each item here, the index of the source item it came from.
        private readonly List<int> _sourceIndexes = new List<int>();
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        public ReactiveDerivedCollection(IEnumerable<TSource> source, Func<TSource, TValue> selector,
            Func<TSource, bool> filter, Func<TValue, TValue, int> orderer, IObservable<Unit> signalReset)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _selector = selector ?? throw new ArgumentNullException(nameof(selector));
            _filter = filter ?? (_ => true);
            _orderer = orderer;

            Rebuild();

            var collection = source as INotifyCollectionChanged;
            if (collection != null)
            {
                NotifyCollectionChangedEventHandler handler = (sender, e) => OnSourceChanged(e);
                collection.CollectionChanged += handler;
                _subscriptions.Add(Disposable.Create(() => collection.CollectionChanged -= handler));
            }

            var itemChanges = source as IReactiveNotifyCollectionItemChanged<TSource>;
            if (itemChanges != null)
                _subscriptions.Add(itemChanges.ItemChanged.Subscribe(e => OnSourceItemChanged(e.Sender)));

            if (signalReset != null)
                _subscriptions.Add(signalReset.Subscribe(_ => Rebuild()));
        }

        public override bool IsReadOnly => true;

        public override TValue this[int index]
        {
            set { throw ReadOnly(); }
        }

        public override void Add(TValue item) { throw ReadOnly(); }

        public override void Insert(int index, TValue item) { throw ReadOnly(); }

        public override bool Remove(TValue item) { throw ReadOnly(); }

        public override void RemoveAt(int index) { throw ReadOnly(); }

        public override void Clear() { throw ReadOnly(); }

        public override void AddRange(IEnumerable<TValue> collection) { throw ReadOnly(); }

        public void Dispose()
        {
            _subscriptions.Dispose();
        }

        private static Exception ReadOnly()
        {
            return new InvalidOperationException("Derived collections cannot be modified.");
        }

        /// <summary>
        /// Re-reads the whole source and announces the result as one Reset.
        /// </summary>
        private void Rebuild()
        {
            _sourceCopy.Clear();
            _sourceCopy.AddRange(_source);

            var entries = new List<KeyValuePair<int, TValue>>();
            for (var i = 0; i < _sourceCopy.Count; i++)
            {
                if (_filter(_sourceCopy[i]))
                    entries.Add(new KeyValuePair<int, TValue>(i, _selector(_sourceCopy[i])));
            }

            if (_orderer != null)
            {
                // OrderBy is a stable sort, so equal items keep their source order.
                entries = entries.OrderBy(x => x.Value, Comparer<TValue>.Create((a, b) => _orderer(a, b))).ToList();
            }

            _sourceIndexes.Clear();
            _sourceIndexes.AddRange(entries.Select(x => x.Key));
            ResetItemsCore(entries.Select(x => x.Value));
        }

        private void OnSourceChanged(NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add when e.NewStartingIndex >= 0:
                    for (var i = 0; i < e.NewItems.Count; i++)
                        OnSourceAdded(e.NewStartingIndex + i, (TSource)e.NewItems[i]);
                    break;

                case NotifyCollectionChangedAction.Remove when e.OldStartingIndex >= 0:
                    for (var i = 0; i < e.OldItems.Count; i++)
                        OnSourceRemoved(e.OldStartingIndex);
                    break;

                case NotifyCollectionChangedAction.Replace when e.NewStartingIndex >= 0 && e.NewItems.Count == 1 && e.OldItems.Count == 1:
                    OnSourceRemoved(e.NewStartingIndex);
                    OnSourceAdded(e.NewStartingIndex, (TSource)e.NewItems[0]);
                    break;

                default:
                    // Resets, moves and events without positions.
                    Rebuild();
                    break;
            }
        }

        private void OnSourceAdded(int sourceIndex, TSource item)
        {
            _sourceCopy.Insert(sourceIndex, item);
            for (var i = 0; i < _sourceIndexes.Count; i++)
            {
                if (_sourceIndexes[i] >= sourceIndex) _sourceIndexes[i]++;
            }

            if (_filter(item))
                InsertMapped(sourceIndex, _selector(item));
        }

        private void OnSourceRemoved(int sourceIndex)
        {
            _sourceCopy.RemoveAt(sourceIndex);

            var index = _sourceIndexes.IndexOf(sourceIndex);
            if (index >= 0) RemoveMapped(index);

            for (var i = 0; i < _sourceIndexes.Count; i++)
            {
                if (_sourceIndexes[i] > sourceIndex) _sourceIndexes[i]--;
            }
        }

        /// <summary>
        /// Brings one changed source item up to date, wherever it sits in the source: it joins or
        /// leaves this list as the filter now says, and a kept item is re-selected and moved if the
        /// orderer no longer places it where it is.
        /// </summary>
        private void OnSourceItemChanged(TSource item)
        {
            var include = _filter(item);

            for (var sourceIndex = 0; sourceIndex < _sourceCopy.Count; sourceIndex++)
            {
                if (!ReferenceEquals(_sourceCopy[sourceIndex], item)) continue;

                var index = _sourceIndexes.IndexOf(sourceIndex);
                if (index < 0)
                {
                    if (include) InsertMapped(sourceIndex, _selector(item));
                    continue;
                }

                if (!include)
                {
                    RemoveMapped(index);
                    continue;
                }

                var value = _selector(item);
                if (_orderer != null && !FitsAt(value, index))
                {
                    RemoveMapped(index);
                    InsertMapped(sourceIndex, value);
                }
                else if (!ReferenceEquals(value, this[index]))
                {
                    SetItemCore(index, value);
                }
            }
        }

        private bool FitsAt(TValue value, int index)
        {
            if (index > 0 && _orderer(value, this[index - 1]) < 0) return false;
            if (index < Count - 1 && _orderer(value, this[index + 1]) > 0) return false;
            return true;
        }

        private void InsertMapped(int sourceIndex, TValue value)
        {
            var index = _orderer != null ? OrderedPosition(value, sourceIndex) : SourcePosition(sourceIndex);
            _sourceIndexes.Insert(index, sourceIndex);
            InsertItemCore(index, value);
        }

        private void RemoveMapped(int index)
        {
            _sourceIndexes.RemoveAt(index);
            RemoveItemCore(index);
        }

        /// <summary>
        /// Without an orderer: after every item from an earlier source position.
        /// </summary>
        private int SourcePosition(int sourceIndex)
        {
            var index = 0;
            while (index < _sourceIndexes.Count && _sourceIndexes[index] < sourceIndex) index++;
            return index;
        }

        /// <summary>
        /// With an orderer: by binary search, after items that compare equal and come earlier in the
        /// source, before those that come later.
        /// </summary>
        private int OrderedPosition(TValue value, int sourceIndex)
        {
            int low = 0, high = Count;
            while (low < high)
            {
                var middle = (low + high) / 2;
                var comparison = _orderer(value, this[middle]);
                if (comparison == 0) comparison = sourceIndex.CompareTo(_sourceIndexes[middle]);

                if (comparison < 0)
                    high = middle;
                else
                    low = middle + 1;
            }
            return low;
        }
    }
}
