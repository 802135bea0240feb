// Stand-in for Unity's Addressables package, UnityEngine.ResourceManagement.AsyncOperations: AsyncOperationHandle,
// AsyncOperationHandle<TObject>, AsyncOperationStatus and DownloadStatus. A handle is a view of one operation that the
// Addressables and Localization stand-ins complete on the main thread on a later frame; Release invalidates every copy
// of the handle.
using System;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct DownloadStatus
    {
        public long TotalBytes;
        public long DownloadedBytes;
    }

    /// <summary>Stand-in only: the operation behind the handles.</summary>
    internal sealed class ResourceOperation
    {
        Action _completed;

        public bool IsDone;
        public object Result;
        public Exception Exception;
        public bool Released;
        public bool AutoRelease;
        public DownloadStatus Download;

        public event Action Completed
        {
            add
            {
                if (IsDone) value();
                else _completed += value;
            }
            remove => _completed -= value;
        }

        public void Succeed(object result) => Finish(result, null);

        public void Fail(Exception exception) => Finish(null, exception);

        void Finish(object result, Exception exception)
        {
            Result = result;
            Exception = exception;
            IsDone = true;
            var completed = _completed;
            _completed = null;
            completed?.Invoke();
            if (AutoRelease) Released = true;
        }

        /// <summary>Runs the work at the start of the next frame and completes with its result or its exception.</summary>
        public static ResourceOperation Run(Func<object> work, bool autoRelease = false)
        {
            var operation = new ResourceOperation { AutoRelease = autoRelease };
            EngineLoop.Context.Post(_ =>
            {
                object result;
                try { result = work(); }
                catch (Exception e) { operation.Fail(e); return; }
                operation.Succeed(result);
            }, null);
            return operation;
        }
    }

    public readonly struct AsyncOperationHandle
    {
        internal readonly ResourceOperation _operation;

        internal AsyncOperationHandle(ResourceOperation operation) => _operation = operation;

        public bool IsDone => Valid.IsDone;

        public bool IsValid() => _operation is { Released: false };

        public DownloadStatus GetDownloadStatus() => Valid.Download;

        public AsyncOperationStatus Status => !Valid.IsDone ? AsyncOperationStatus.None : _operation.Exception == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;

        public Exception OperationException => Valid.Exception;

        ResourceOperation Valid => IsValid() ? _operation : throw new Exception("Attempting to use an invalid operation handle");
    }

    public readonly struct AsyncOperationHandle<TObject>
    {
        internal readonly ResourceOperation _operation;

        internal AsyncOperationHandle(ResourceOperation operation) => _operation = operation;

        public bool IsValid() => _operation is { Released: false };
    }
}
