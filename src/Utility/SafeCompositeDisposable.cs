/*
 * Holds a lock-guarded list of disposables that can be disposed one at a time, all at once while
 * the collection stays usable, or for good. Every list access runs under one lock, but each item's
 * Dispose runs after the lock is released. After Dispose the collection reports itself empty, and
 * anything added later is disposed at once instead of stored. Enumeration walks a snapshot array,
 * so changes made during a foreach do not affect it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Telbenix.Utility
{
    public class SafeCompositeDisposable : ICollection<IDisposable>, IDisposable
    {
        private readonly object _lock = new object();
        private List<IDisposable> _list;
        
        /// <summary>
        /// Volatile.Read lets callers check the flag without taking the lock.
        /// </summary>
        public bool IsDisposed => Volatile.Read(ref _isDisposed);
        
        #pragma warning disable CS0414
        private bool _isDisposed;
        #pragma warning restore CS0414
        
        /// <summary>Gets the number of disposables contained in the <see cref="SafeCompositeDisposable" />.</summary>
        public int Count
        {
            get
            {
                lock (_lock)
                {
                    // After Dispose, _list is null, so the flag must be checked first. Count is
                    // then 0.
                    return _isDisposed ? 0 : _list.Count;
                }
            }
        }

        public bool IsReadOnly => false;

        /// <summary>Initializes a new instance of the <see cref="SafeCompositeDisposable" /> class with no disposables contained by it initially.</summary>
        public SafeCompositeDisposable()
        {
            _list = new List<IDisposable>();
        }

        /// <summary>Initializes a new instance of the <see cref="SafeCompositeDisposable" /> class with the specified number of disposables.</summary>
        public SafeCompositeDisposable(params IDisposable[] disposables)
        {
            _list = new List<IDisposable>(disposables);
        }

        /// <summary>Initializes a new instance of the <see cref="SafeCompositeDisposable" /> class with the specified number of disposables.</summary>
        public SafeCompositeDisposable(IEnumerable<IDisposable> disposables)
        {
            _list = new List<IDisposable>(disposables);
        }

        public bool Contains(IDisposable item)
        {
            lock (_lock)
            {
                if (_isDisposed) return false;
                return _list.Contains(item);
            }
        }

        // Adds to last
        public void Add(IDisposable item) => AddLast(item);

        /// <summary>
        /// Dispose and Clear walk the list from index 0, so an item added here is disposed before
        /// the others.
        /// </summary>
        public void AddFirst(IDisposable item)
        {
            lock (_lock)
            {
                if (!_isDisposed)
                {
                    _list.Insert(0, item);
                    return;
                }
            }

            // Runs outside the lock. Once the collection is disposed, a new item is disposed right
            // away instead of being stored.
            item.Dispose();
        }

        public void AddLast(IDisposable item)
        {
            lock (_lock)
            {
                if (!_isDisposed)
                {
                    _list.Add(item);
                    return;
                }
            }

            item.Dispose();
        }

        /// <summary>
        /// Removing an item also disposes it. Returns false, without disposing anything, when the
        /// item is absent or the collection is disposed.
        /// </summary>
        public bool Remove(IDisposable item)
        {
            lock (_lock)
            {
                if (_isDisposed) return false;
                if (!_list.Remove(item)) return false;
            }

            item.Dispose();
            return true;
        }

        public void Clear()
        {
            IDisposable[] disposables;
            int length;
            lock (_lock)
            {
                if (_isDisposed) return;
                if (_list.Count == 0)
                {
                    return;
                }

                // The list is copied into a rented array and emptied under the lock, and the
                // copies are disposed afterwards outside it. The rented array may be longer than
                // requested, so only the first length slots are used.
                disposables = System.Buffers.ArrayPool<IDisposable>.Shared.Rent(_list.Count);
                length = _list.Count;
                _list.CopyTo(disposables);
                _list.Clear();
            }

            try
            {
                var span = disposables.AsSpan(0, length);
                for (int i = 0; i < span.Length; i++)
                {
                    span[i].Dispose();
                }
            }
            finally
            {
                // Passing true clears the array's references before it goes back to the shared
                // pool.
                System.Buffers.ArrayPool<IDisposable>.Shared.Return(disposables, true);
            }
        }

        public void CopyTo(IDisposable[] array, int arrayIndex)
        {
            // An empty destination array fails this check even when there is nothing to copy,
            // because index 0 is not less than a length of 0.
            if (arrayIndex < 0 || arrayIndex >= array.Length)
            {
                throw new Exception("array index");
            }

            lock (_lock)
            {
                if (_isDisposed) return;

                if (arrayIndex + _list.Count > array.Length)
                {
                    throw new Exception("array index");
                }

                var counter = 0;
                for (int i = 0; i < _list.Count; i++)
                {
                    var disposable = _list[i];
                    // Null entries are skipped and the next item takes their slot, so the copied
                    // items sit together without gaps.
                    if (disposable == null) continue;
                    array[arrayIndex + (counter++)] = disposable;
                }
            }
        }

        /// <summary>Disposes all disposable within the <see cref="SafeCompositeDisposable" />.</summary>
        public void Dispose()
        {
            List<IDisposable> target;
            lock (_lock)
            {
                // Taking the list and nulling it under the lock makes a second Dispose return at
                // once, so no item is disposed twice by it.
                if (_isDisposed) return;
                _isDisposed = true;
                target = _list;
                _list = null;
            }

            // An exception from one item's Dispose propagates and ends the loop, leaving later
            // items undisposed.
            foreach (var d in target)
            {
                d.Dispose();
            }
            target.Clear();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            lock (_lock)
            {
                return EnumerateAndClear(_isDisposed ? Array.Empty<IDisposable>() : _list.ToArray()).GetEnumerator();
            }
        }

        public IEnumerator<IDisposable> GetEnumerator()
        {
            lock (_lock)
            {
                return EnumerateAndClear(_isDisposed ? Array.Empty<IDisposable>() : _list.ToArray()).GetEnumerator();
            }
        }

        /// <summary>
        /// Yields the non-null items of a snapshot taken under the lock, so the caller's foreach
        /// runs without holding it. The finally clears the snapshot's slots when enumeration ends
        /// or the enumerator is disposed.
        /// </summary>
        private static IEnumerable<IDisposable> EnumerateAndClear(IDisposable[] disposables)
        {
            try
            {
                foreach (var item in disposables)
                {
                    if (item == null) continue;
                    yield return item;
                }
            }
            finally
            {
                disposables.AsSpan().Clear();
            }
        }
    }
}
