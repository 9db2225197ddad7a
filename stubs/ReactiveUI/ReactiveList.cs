// A small stand-in for ReactiveUI 6.x (ReactiveList and its interfaces), written from its callers
// here, handing on to System.Reactive 3.1.1 for the change streams.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ReactiveUI
{
    /// <summary>
    /// Imitates ReactiveUI's reactive list on top of a plain List&lt;T&gt;; of the many change
    /// streams ReactiveUI's ReactiveList offers (Changing, ItemsAdded, ItemsRemoved, CountChanged
    /// and others), this stub keeps only Changed and ItemChanged.
    /// </summary>
    public interface IReactiveNotifyCollectionChanged<T>
    {
        /// <summary>
        /// Adds, removes, replaces, moves and resets of the collection itself, after they happen.
        /// </summary>
        IObservable<NotifyCollectionChangedEventArgs> Changed { get; }
    }

    public interface IReactiveNotifyCollectionItemChanged<T>
    {
        /// <summary>
        /// Property changes of the items, while ChangeTrackingEnabled is set.
        /// </summary>
        IObservable<IReactivePropertyChangedEventArgs<T>> ItemChanged { get; }

        bool ChangeTrackingEnabled { get; set; }
    }

    public interface IReactiveList<T> : IList<T>, IReactiveNotifyCollectionChanged<T>,
        IReactiveNotifyCollectionItemChanged<T>, INotifyCollectionChanged, INotifyPropertyChanged
    {
    }

    public interface IReadOnlyReactiveList<T> : IReadOnlyList<T>, IReactiveNotifyCollectionChanged<T>,
        IReactiveNotifyCollectionItemChanged<T>, INotifyCollectionChanged, INotifyPropertyChanged
    {
    }

    /// <summary>
    /// A list that reports its changes as collection events (for bindings) and on Changed. With
    /// ChangeTrackingEnabled, property changes of the items are reported on ItemChanged. Not
    /// thread-safe: change it from one thread at a time.
    /// </summary>
    public class ReactiveList<T> : IReactiveList<T>, IReadOnlyReactiveList<T>, IList
    {
        // Larger batches are announced as one Reset instead of one Add per item.
        private const int ResetMinimumItems = 10;
        /// <summary>
        /// Fixed at 0.3 in this stub, while ReactiveUI's ReactiveList takes the reset threshold as
        /// a constructor argument that defaults to 0.3.
        /// </summary>
        private const double ResetChangeRatio = 0.3;

        private readonly List<T> _inner = new List<T>();
        private readonly Subject<NotifyCollectionChangedEventArgs> _changed = new Subject<NotifyCollectionChangedEventArgs>();
        private readonly Subject<IReactivePropertyChangedEventArgs<T>> _itemChanged = new Subject<IReactivePropertyChangedEventArgs<T>>();
        // Items watched for property changes, by reference, with how often each is in the list.
        private Dictionary<object, TrackedItem> _tracked;
        private int _suppressionCount;

        public ReactiveList()
        {
        }

        /// <summary>
        /// Unlike ReactiveUI's constructor, this one takes no reset threshold or scheduler.
        /// </summary>
        public ReactiveList(IEnumerable<T> initialContents)
        {
            if (initialContents != null) _inner.AddRange(initialContents);
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        public IObservable<NotifyCollectionChangedEventArgs> Changed => _changed.AsObservable();

        public IObservable<IReactivePropertyChangedEventArgs<T>> ItemChanged => _itemChanged.AsObservable();

        public bool ChangeTrackingEnabled
        {
            get { return _tracked != null; }
            set
            {
                if (value == ChangeTrackingEnabled) return;

                if (value)
                {
                    _tracked = new Dictionary<object, TrackedItem>(ReferenceComparer.Instance);
                    foreach (var item in _inner) Track(item);
                }
                else
                {
                    foreach (var tracked in _tracked.Values) tracked.Detach();
                    _tracked = null;
                }
            }
        }

        public int Count => _inner.Count;

        public virtual bool IsReadOnly => false;

        public virtual T this[int index]
        {
            get { return _inner[index]; }
            set { SetItemCore(index, value); }
        }

        public virtual void Add(T item)
        {
            InsertItemCore(_inner.Count, item);
        }

        public virtual void Insert(int index, T item)
        {
            InsertItemCore(index, item);
        }

        public virtual bool Remove(T item)
        {
            var index = _inner.IndexOf(item);
            if (index < 0) return false;
            RemoveItemCore(index);
            return true;
        }

        public virtual void RemoveAt(int index)
        {
            RemoveItemCore(index);
        }

        public virtual void Clear()
        {
            ResetItemsCore(Enumerable.Empty<T>());
        }

        /// <summary>
        /// A batch of more than ten items that also grows the list by more than 30% is announced as
        /// one Reset; a smaller one as one Add per item.
        /// </summary>
        public virtual void AddRange(IEnumerable<T> collection)
        {
            if (collection == null) throw new ArgumentNullException(nameof(collection));

            var items = collection.ToList();
            var asReset = items.Count > ResetMinimumItems && (_inner.Count == 0 || (double)items.Count / _inner.Count > ResetChangeRatio);
            using (asReset ? SuppressChangeNotifications() : Disposable.Empty)
            {
                foreach (var item in items) InsertItemCore(_inner.Count, item);
            }
        }

        /// <summary>
        /// Until the returned object is disposed, changes raise no events and item changes are not
        /// reported. Disposing the last one raises a single Reset.
        /// </summary>
        public IDisposable SuppressChangeNotifications()
        {
            Interlocked.Increment(ref _suppressionCount);
            return Disposable.Create(() =>
            {
                if (Interlocked.Decrement(ref _suppressionCount) == 0)
                    RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset), true);
            });
        }

        public int IndexOf(T item)
        {
            return _inner.IndexOf(item);
        }

        public bool Contains(T item)
        {
            return _inner.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _inner.CopyTo(array, arrayIndex);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _inner.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #region Changes (shared with derived collections)

        internal void InsertItemCore(int index, T item)
        {
            _inner.Insert(index, item);
            Track(item);
            RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index), true);
        }

        internal void RemoveItemCore(int index)
        {
            var item = _inner[index];
            _inner.RemoveAt(index);
            Untrack(item);
            RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index), true);
        }

        internal void SetItemCore(int index, T item)
        {
            var old = _inner[index];
            _inner[index] = item;
            Untrack(old);
            Track(item);
            RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, old, index), false);
        }

        /// <summary>
        /// ReactiveUI's ReactiveList exposes moving as a public Move method; in this stub a move is
        /// only reachable internally.
        /// </summary>
        internal void MoveItemCore(int oldIndex, int newIndex)
        {
            var item = _inner[oldIndex];
            _inner.RemoveAt(oldIndex);
            _inner.Insert(newIndex, item);
            RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Move, item, newIndex, oldIndex), false);
        }

        internal void ResetItemsCore(IEnumerable<T> items)
        {
            var countBefore = _inner.Count;
            foreach (var item in _inner) Untrack(item);
            _inner.Clear();
            _inner.AddRange(items);
            foreach (var item in _inner) Track(item);
            RaiseCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset), countBefore != _inner.Count);
        }

        private bool NotificationsEnabled => Volatile.Read(ref _suppressionCount) == 0;

        private void RaiseCollectionChanged(NotifyCollectionChangedEventArgs args, bool countChanged)
        {
            if (!NotificationsEnabled) return;

            CollectionChanged?.Invoke(this, args);
            if (countChanged) RaisePropertyChanged(nameof(Count));
            // The indexer name WPF listens for, as ObservableCollection raises it.
            RaisePropertyChanged("Item[]");
            _changed.OnNext(args);
        }

        private void RaisePropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        #region Item change tracking

        private void Track(T item)
        {
            if (_tracked == null) return;
            var notifier = item as INotifyPropertyChanged;
            if (notifier == null) return;

            TrackedItem tracked;
            if (_tracked.TryGetValue(notifier, out tracked))
            {
                tracked.Count++;
                return;
            }

            _tracked.Add(notifier, new TrackedItem(notifier, (sender, e) =>
            {
                if (NotificationsEnabled)
                    _itemChanged.OnNext(new ReactivePropertyChangedEventArgs<T>(item, e.PropertyName));
            }));
        }

        private void Untrack(T item)
        {
            if (_tracked == null) return;
            var notifier = item as INotifyPropertyChanged;
            TrackedItem tracked;
            if (notifier == null || !_tracked.TryGetValue(notifier, out tracked)) return;

            if (--tracked.Count > 0) return;
            tracked.Detach();
            _tracked.Remove(notifier);
        }

        private sealed class TrackedItem
        {
            private readonly INotifyPropertyChanged _item;
            private readonly PropertyChangedEventHandler _handler;

            public TrackedItem(INotifyPropertyChanged item, PropertyChangedEventHandler handler)
            {
                _item = item;
                _handler = handler;
                Count = 1;
                _item.PropertyChanged += _handler;
            }

            public int Count { get; set; }

            public void Detach()
            {
                _item.PropertyChanged -= _handler;
            }
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            public new bool Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }

        #endregion

        #region IList (for bindings)

        bool IList.IsFixedSize => false;

        bool IList.IsReadOnly => IsReadOnly;

        object IList.this[int index]
        {
            get { return this[index]; }
            set { this[index] = (T)value; }
        }

        int IList.Add(object value)
        {
            Add((T)value);
            return Count - 1;
        }

        bool IList.Contains(object value)
        {
            return IsCompatible(value) && Contains((T)value);
        }

        int IList.IndexOf(object value)
        {
            return IsCompatible(value) ? IndexOf((T)value) : -1;
        }

        void IList.Insert(int index, object value)
        {
            Insert(index, (T)value);
        }

        void IList.Remove(object value)
        {
            if (IsCompatible(value)) Remove((T)value);
        }

        bool ICollection.IsSynchronized => false;

        object ICollection.SyncRoot => this;

        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)_inner).CopyTo(array, index);
        }

        private static bool IsCompatible(object value)
        {
            return value is T || (value == null && default(T) == null);
        }

        #endregion
    }
}
