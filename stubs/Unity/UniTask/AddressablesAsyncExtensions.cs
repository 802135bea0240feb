// Stand-in for UniTask's Addressables extensions (Cysharp.Threading.Tasks.AddressablesAsyncExtensions): awaiting an
// AsyncOperationHandle<T> directly, and ToUniTask. The task completes when the operation does (on the main thread):
// with its result, or faulted with its exception; a cancelled token ends the wait, checked once a frame.
using System;
using System.Threading;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Cysharp.Threading.Tasks
{
    public static class AddressablesAsyncExtensions
    {
        public static UniTask<T>.Awaiter GetAwaiter<T>(this AsyncOperationHandle<T> handle) => handle.ToUniTask().GetAwaiter();

        public static UniTask<T> ToUniTask<T>(this AsyncOperationHandle<T> handle, IProgress<float> progress = null, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            var source = new UniTaskCompletionSource<T>();
            if (cancellationToken.IsCancellationRequested)
            {
                source.TrySetCanceled(cancellationToken);
                return source.Task;
            }
            if (!handle.IsValid())
            {
                source.TrySetException(new Exception("Attempting to use an invalid operation handle"));
                return source.Task;
            }
            var operation = handle._operation;
            operation.Completed += () =>
            {
                if (operation.Exception != null)
                {
                    source.TrySetException(operation.Exception);
                    return;
                }
                progress?.Report(1f);
                source.TrySetResult(operation.Result is T result ? result : default);
            };
            source.CancelOnFrame(cancellationToken);
            return source.Task;
        }
    }
}
