// Stand-in for ObservableCollections (Cysharp): ObservableList<T> and IReadOnlyObservableList<T>, a list the scripts
// read through the read-only interface. No change notifications: no caller subscribes to them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace ObservableCollections
{
    public interface IReadOnlyObservableList<T> : IReadOnlyList<T> { }

    public sealed class ObservableList<T> : IList<T>, IReadOnlyObservableList<T>
    {
        /// <summary>
        /// Unlike the library's ObservableList, which locks its SyncRoot around each operation,
        /// these calls take no lock.
        /// </summary>
        readonly List<T> _list = new();

        public T this[int index]
        {
            get => _list[index];
            set => _list[index] = value;
        }

        public int Count => _list.Count;

        bool ICollection<T>.IsReadOnly => false;

        public void Add(T item) => _list.Add(item);
        public void Insert(int index, T item) => _list.Insert(index, item);
        public bool Remove(T item) => _list.Remove(item);
        public void RemoveAt(int index) => _list.RemoveAt(index);
        public void Clear() => _list.Clear();
        public bool Contains(T item) => _list.Contains(item);
        public int IndexOf(T item) => _list.IndexOf(item);
        public void CopyTo(T[] array, int arrayIndex) => _list.CopyTo(array, arrayIndex);

        public void ForEach(Action<T> action)
        {
            foreach (var item in _list) action(item);
        }

        public void Sort(IComparer<T> comparer) => _list.Sort(comparer);

        public IEnumerator<T> GetEnumerator() => _list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
