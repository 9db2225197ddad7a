using System;
using System.Collections;
using System.Threading;
using Renvetec.Core;

namespace SeldaVio.Collections
{
    /// <summary>
    /// An IList that saves all items sorted by a Comparer.
    /// </summary>
    public class SortedArrayList : IList, ICloneable
    {
        /// <summary>
        /// Minimum capacity when growing the collection.
        /// </summary>
        protected const int MinimumCapacity = 10;

        /// <summary>
        /// A collection with no items.
        /// </summary>
        protected static readonly object[] EmptyArray = new object[0];

        /// <summary>
        /// Describes whether duplicate values are allowed.
        /// </summary>
        private bool _allowDuplicates = true;

        /// <summary>
        /// <see cref="Comparer"/>.
        /// </summary>
        private IComparer _comparer;

        /// <summary>
        /// <see cref="SyncRoot"/>.
        /// </summary>
        private object _syncRoot;

        /// <summary>
        /// <see cref="Version"/>.
        /// </summary>
        private int _version;

        /// <summary>
        /// <see cref="Count"/>.
        /// </summary>
        private int _count;

        /// <summary>
        /// The held values.
        /// </summary>
        private object[] _values = EmptyArray;

        /// <summary>
        /// Ctor.
        /// </summary>
        public SortedArrayList()
        {
            Count = 0;
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        public SortedArrayList(IComparer comparer)
            : this(comparer, 0)
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        public SortedArrayList(int capacity)
            : this(null, capacity)
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        public SortedArrayList(IComparer comparer, int capacity)
        {
            Count = 0;
            if (comparer != null)
                Comparer = comparer;
            Capacity = capacity;
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        public SortedArrayList(ICollection collection)
        {
            Count = 0;
            EnsureCapacity(collection.Count);
            foreach (var v in collection)
                Add(v);
        }

        #region ICloneable Members

        /// <summary>
        /// See <see cref="ICloneable"/>.
        /// </summary>
        public object Clone()
        {
            var clone = new SortedArrayList(_comparer, Count);
            Array.Copy(_values, clone._values, Count);
            clone.Count = Count;
            clone._allowDuplicates = _allowDuplicates;
            return clone;
        }

        #endregion

        /// <summary>
        /// Converts the current collection 
        /// </summary>
        public virtual Array ToArray(Type t)
        {
            var array = Array.CreateInstance(t, Count);
            Array.Copy(_values, array, Count);
            return array;
        }

        /// <summary>
        /// Loops through the collection and removes any duplicates.
        /// </summary>
        public virtual void RemoveDuplicates()
        {
            // Walks adjacent pairs, so it only removes every duplicate when the list is sorted by
            // the current Comparer. After RemoveAt the next item shifts into slot i, so i is
            // stepped back to compare it again. For 1,1,1: i=1 removes one, i stays 1, removes the
            // other, leaving a single 1.
            var i = 1;
            while (i < Count)
            {
                if ((Comparer ?? System.Collections.Comparer.Default).Compare(_values[i], _values[i - 1]) == 0)
                {
                    RemoveAt(i);
                    i--;
                }
                i++;
            }
        }

        /// <summary>
        /// Determines whether this list has duplicates.
        /// </summary>
        public virtual bool HasDuplicates()
        {
            // Duplicates can only be neighbours in sorted order, so one pass over adjacent pairs
            // finds them. An empty or one-item list returns false.
            for (var i = 1; i < Count; i++)
            {
                if ((Comparer ?? System.Collections.Comparer.Default).Compare(_values[i], _values[i - 1]) == 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Ensures the capacity is atleast this value.
        /// </summary>
        protected virtual void EnsureCapacity(int capacity)
        {
            if (Capacity >= capacity)
                return;

            // Doubling keeps the count of copies low when items arrive one at a time. A request
            // bigger than double wins, and a floor of MinimumCapacity stops tiny arrays. For
            // Capacity 0 and a request of 1 the new size is 10, and for 10 and a request of 11 it
            // is 20.
            var newCapacity = Capacity*2;
            if (newCapacity < capacity)
                newCapacity = capacity;

            if (newCapacity < MinimumCapacity)
                newCapacity = MinimumCapacity;
            Capacity = newCapacity;
        }

        /// <summary>
        /// Internal method of inserting an item.
        /// </summary>
        private void InsertInternal(int index, object value)
        {
            // If created with 0 capacity, arrays assume a minumum of 
            // MinimumCapacity elements
            if (Count == Capacity)
                EnsureCapacity(Count + 1);

            // Items from index to the end move up one slot so the new value keeps the order.
            // Array.Copy handles the overlapping source and destination correctly.
            if (index < Count)
            {
                Array.Copy(_values, index, _values, index + 1, Count - index);
            }
            _values[index] = value;
            Count++; // _count
            // Bumping Version makes any live enumerator throw on its next MoveNext or Reset.
            Version++;
        }

        #region IList Members

        /// <summary>
        /// Gets or sets the number of items the collection can hold.
        /// </summary>
        public virtual int Capacity
        {
            get { return _values.Length; }
            set
            {
                if (Capacity == value)
                    return;

                // The new capacity must be at least Count, so no held item is dropped.
                ArgHelper.AssertGreaterThan(value, "Capacity", Count - 1);
                if (value > 0)
                {
                    var newValues = new object[value];
                    if (Count > 0)
                    {
                        Array.Copy(_values, newValues, Count);
                    }
                    _values = newValues;
                }
                else
                {
                    // A capacity of zero empties the list and shares the static empty array in
                    // place of allocating one.
                    Count = 0;
                    _values = EmptyArray;
                }
            }
        }

        /// <summary>
        /// Gets or sets the comparer being used to sort the collection.
        /// </summary>
        protected IComparer Comparer
        {
            get { return _comparer; }
            set { _comparer = value; }
        }

        /// <summary>
        /// Gets or sets if the collection allows duplicate values.
        /// </summary>
        public bool AllowDuplicates
        {
            get { return _allowDuplicates; }
            set
            {
                // Turning duplicates off also removes the ones already held. Turning them back on
                // leaves the list as it is.
                _allowDuplicates = value;
                if (!value)
                {
                    RemoveDuplicates();
                }
            }
        }

        /// <summary>
        /// Gets or sets the version of this collection.
        /// </summary>
        protected int Version
        {
            get => _version;
            private set => _version = value;
        }

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        public int Add(object value)
        {
            // BinarySearch with a null comparer falls back to IComparable on the items, so values
            // must be mutually comparable when no comparer was given. The search covers only the
            // first Count slots, because the rest are unused.
            var i = Array.BinarySearch(_values, 0, Count, value, _comparer);
            if (i >= 0)
            {
                // When an equal item exists, the new one goes in at the found index, ahead of that
                // match. Among several equal items the found one is not fixed, so equal items keep
                // no particular order.
                if (AllowDuplicates)
                {
                    InsertInternal(i, value);
                    return i;
                }

                // -1 means the value was rejected as a duplicate, not that it was placed at an
                // index.
                return -1;
            }

            // The complement of a negative BinarySearch result is the index of the first larger
            // item, or Count, which is where the value belongs.
            i = ~i;
            InsertInternal(i, value);
            return i;
        }

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        public void Clear()
        {
            if (Count <= 0)
                return;

            // Clearing the used slots drops the references so the items can be collected. Capacity
            // stays the same.
            Array.Clear(_values, 0, Count);
            Count = 0;
            Version++;
        }

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        public bool Contains(object value)
        {
            return IndexOf(value) != -1;
        }

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        public int IndexOf(object value)
        {
            // Equality here means the comparer returns 0, not Equals. With duplicates, any one of
            // the equal items' indexes may come back.
            var index = Array.BinarySearch(_values, 0, Count, value, _comparer);
            if (index >= 0)
                return index;

            return -1;
        }

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        public void Insert(int index, object value)
        {
            // Placing an item at a chosen index would break the sort order, so only Add may
            // insert.
            throw new NotSupportedException();
        }

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        public bool IsFixedSize
        {
            get { return false; }
        }

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        public void Remove(object value)
        {
            var index = IndexOf(value);
            if (index >= 0)
                RemoveAt(index);
        }

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        public void RemoveAt(int index)
        {
            ArgHelper.AssertGreaterThan(index, "index", -1);
            ArgHelper.AssertLessThan(index, "index", Count);

            // Count drops first, so Count - index is the number of items after the removed one.
            // The vacated last slot is then nulled to drop its reference.
            Count--;
            if (Count > 0)
                Array.Copy(_values, index + 1, _values, index, Count - index);
            _values[Count] = null;
            Version++;
        }

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        public object this[int index]
        {
            get
            {
                ArgHelper.AssertGreaterThan(index, "index", -1);
                ArgHelper.AssertLessThan(index, "index", Count);
                return _values[index];
            }
            // Setting an item at an index could break the sort order.
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        public void CopyTo(Array array, int index)
        {
            Array.Copy(_values, 0, array, index, Count);
        }

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        public int Count
        {
            get => _count;
            private set => _count = value;
        }

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        public bool IsSynchronized
        {
            get { return false; }
        }

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        public object SyncRoot
        {
            get
            {
                if (_syncRoot == null)
                {
                    // Only one new object wins the race if several threads ask at once, so every
                    // caller sees the same root.
                    Interlocked.CompareExchange(ref _syncRoot, new object(), null);
                }
                return _syncRoot;
            }
        }

        /// <summary>
        /// See <see cref="IList"/>.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return new SortedArrayListEnumerator(this);
        }

        #endregion

        /// <summary>
        /// A enumerator of a <see cref="SortedArrayList"/>.
        /// </summary>
        protected class SortedArrayListEnumerator : IEnumerator, ICloneable
        {
            /// <summary>
            /// See <see cref="Current"/>.
            /// </summary>
            private object _current;

            /// <summary>
            /// The position of the next item to be retrieved.
            /// </summary>
            private int _index;

            /// <summary>
            /// The list.
            /// </summary>
            private readonly SortedArrayList _list;

            /// <summary>
            /// Copied from _list
            /// </summary>
            private readonly int _version;

            /// <summary>
            /// Ctor.
            /// </summary>
            public SortedArrayListEnumerator(SortedArrayList list)
            {
                _list = list;
                // Records the list's Version at creation, so any later Add, Remove or Clear makes
                // MoveNext and Reset throw.
                _version = list.Version;
                Reset();
            }


            /// <summary>
            /// See <see cref="ICloneable"/>.
            /// </summary>
            public object Clone()
            {
                return MemberwiseClone();
            }

            #region IEnumerator Members

            /// <summary>
            /// See <see cref="IEnumerator"/>.
            /// </summary>
            public object Current
            {
                get
                {
                    // Null doubles as "no current item", so a null value stored in the list also
                    // makes Current throw.
                    if (_current == null)
                        throw new InvalidOperationException();
                    return _current;
                }
            }

            /// <summary>
            /// See <see cref="IEnumerator"/>.
            /// </summary>
            public bool MoveNext()
            {
                if (_version != _list.Version)
                    throw new InvalidOperationException();

                if (_index < _list.Count - 1)
                {
                    _index++;
                    _current = _list[_index];
                    return true;
                }
                // Once past the end, the index is pinned at Count so further MoveNext calls keep
                // returning false.
                _index = _list.Count;
                _current = null;
                return false;
            }

            /// <summary>
            /// See <see cref="IEnumerator"/>.
            /// </summary>
            public void Reset()
            {
                if (_version != _list.Version)
                    throw new InvalidOperationException();

                _index = -1;
                _current = null;
            }

            #endregion
        }
    }
}
