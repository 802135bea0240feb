// Stand-in for Unity's UnityEngine.Pool.ListPool<T> and PooledObject<T>: Get hands out a list from the pool (or a
// new one); disposing the PooledObject clears the list and puts it back.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    public static class ListPool<T>
    {
        static readonly Stack<List<T>> _free = new();

        public static PooledObject<List<T>> Get(out List<T> value)
        {
            lock (_free) value = _free.Count > 0 ? _free.Pop() : new List<T>();
            return new PooledObject<List<T>>(value, Release);
        }

        static void Release(List<T> list)
        {
            list.Clear();
            lock (_free) _free.Push(list);
        }
    }

    public struct PooledObject<T> : IDisposable where T : class
    {
        readonly T _value;
        readonly Action<T> _release;

        internal PooledObject(T value, Action<T> release)
        {
            _value = value;
            _release = release;
        }

        void IDisposable.Dispose() => _release?.Invoke(_value);
    }
}
