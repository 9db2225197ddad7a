/*
 * Wraps a List<T> so that Add, Remove and Clear first change the list and then call the matching
 * callback on the affected items; the rest of the members simply pass through to that list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Renvetec.Collections
{
    /// <summary>
    /// A list that calls one delegate for every item added and another for every item removed
    /// (Clear included), so owners can keep back-links in step with membership. Not thread-safe;
    /// callers lock around it.
    /// </summary>
    public class CustomActionCollection<T> : ICollection<T>
    {
        private readonly List<T> _items = new List<T>();
        private readonly Action<T> _onAdd;
        private readonly Action<T> _onRemove;

        public CustomActionCollection(Action<T> onAdd, Action<T> onRemove)
        {
            _onAdd = onAdd;
            _onRemove = onRemove;
        }

        public T this[int index]
        {
            get { return _items[index]; }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(T item)
        {
            _items.Add(item);
            // The callback runs after the item is stored, so it already finds the item in the
            // collection; if it throws, the item stays added.
            if (_onAdd != null) _onAdd(item);
        }

        public bool Remove(T item)
        {
            // Only an item actually found triggers onRemove, and only its first occurrence is
            // removed, so a duplicate needs one Remove for each copy.
            if (!_items.Remove(item)) return false;
            if (_onRemove != null) _onRemove(item);
            return true;
        }

        public void Clear()
        {
            // The copy lets onRemove run on every former item, each seeing an already empty
            // collection.
            var removed = _items.ToArray();
            _items.Clear();
            if (_onRemove == null) return;
            foreach (var item in removed) _onRemove(item);
        }

        public bool Contains(T item)
        {
            return _items.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _items.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// This is the List&lt;T&gt; enumerator, so adding or removing during enumeration throws
        /// InvalidOperationException.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
