/*
 * Recycles MemoryStream instances through a concurrent bag with a size cap. Get hands out an
 * emptied pooled stream, or a new one when the bag is empty. Release empties a stream and keeps it
 * while the bag is below the cap, otherwise disposes it. PooledMemoryStream wraps one Get/Release
 * pair in IDisposable, so a using block returns its stream.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.IO;
using VContainer;

namespace Telbenix.Utility
{
    public class MemoryStreamPool
    {
        public int CurrentPoolSize => this._pool.Count;
        private readonly ConcurrentBag<MemoryStream> _pool = new ConcurrentBag<MemoryStream>();
        private readonly int _maxPoolSize;

        public MemoryStreamPool(int maxPoolSize)
        {
            this._maxPoolSize = maxPoolSize;
        }

        public void Dispose()
        {
            while (_pool.TryTake(out var stream))
            {
                stream.Dispose();
            }
        }

        public MemoryStream Get()
        {
            if (this._pool.TryTake(out var stream))
            {
                stream.Position = 0;
                // Position and length are reset both here and in Release, so a handed-out stream
                // is always empty. Its capacity is kept, which is what spares a new buffer on
                // reuse.
                stream.SetLength(0);
                return stream;
            }

            return new MemoryStream();
        }

        public void Release(MemoryStream stream)
        {
            stream.Position = 0;
            stream.SetLength(0);

            // A stream past the cap is disposed rather than kept. For example, with a cap of 4 and
            // 4 streams pooled, a fifth release disposes its stream.
            if (_pool.Count < _maxPoolSize)
            {
                _pool.Add(stream);
            }
            else
            {
                stream.Dispose();
            }
        }
    }

    public static class MemoryStreamPoolExtensions
    {
        /// <summary>
        /// The out parameter exposes the pooled stream for direct use. Dispose the returned wrapper
        /// rather than the stream, so the stream goes back to the pool.
        /// </summary>
        public static PooledMemoryStream GetPooled(this MemoryStreamPool pool, out MemoryStream memoryStream)
        { 
            var pooledMemoryStream = new PooledMemoryStream(pool);
            memoryStream = pooledMemoryStream.MemoryStream;
            
            return pooledMemoryStream;
        }
    }
    
    public class PooledMemoryStream : IDisposable
    {
        public MemoryStream MemoryStream => this._stream;
        private readonly MemoryStream _stream;
        private readonly MemoryStreamPool _pool;
        /// <summary>
        /// Stops a second Dispose from releasing the same stream twice, which would let two Get
        /// calls receive one stream.
        /// </summary>
        private bool _disposed;
        
        public PooledMemoryStream(MemoryStreamPool pool)
        {
            this._pool = pool;
            this._stream = pool.Get();
            this._disposed = false;
        }

        public void Dispose()
        {
            if (!this._disposed)
            {
                this._pool.Release(this._stream);
                this._disposed = true;
            }
        }
    }
}
