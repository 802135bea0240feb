// Stand-in for UniTask's UniTaskCompletionSource and UniTaskCompletionSource<T> (Cysharp.Threading.Tasks): a UniTask
// completed from outside, over a TaskCompletionSource. Completed on the loop thread, the awaiting code resumes at
// once, in the same frame; completed on another thread, it resumes on the loop at the start of the next frame.
// An OperationCanceledException given to TrySetException cancels the task, as UniTask does.
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public class UniTaskCompletionSource
    {
        readonly TaskCompletionSource _source = new();

        public UniTask Task => new UniTask(_source.Task);

        public bool TrySetResult() => _source.TrySetResult();

        public bool TrySetException(Exception exception) =>
            exception is OperationCanceledException canceled ? _source.TrySetCanceled(canceled.CancellationToken) : _source.TrySetException(exception);

        public bool TrySetCanceled(CancellationToken cancellationToken = default) => _source.TrySetCanceled(cancellationToken);

        /// <summary>Completes the way the given finished task did.</summary>
        internal bool TrySetFrom(Task task) =>
            task.IsCanceled ? TrySetCanceled() : task.IsFaulted ? TrySetException(task.Exception.InnerException) : TrySetResult();
    }

    public class UniTaskCompletionSource<T>
    {
        readonly TaskCompletionSource<T> _source = new();

        public UniTask<T> Task => new UniTask<T>(_source.Task);

        public bool TrySetResult(T result) => _source.TrySetResult(result);

        public bool TrySetException(Exception exception) =>
            exception is OperationCanceledException canceled ? _source.TrySetCanceled(canceled.CancellationToken) : _source.TrySetException(exception);

        public bool TrySetCanceled(CancellationToken cancellationToken = default) => _source.TrySetCanceled(cancellationToken);

        /// <summary>Completes the way the given finished task did.</summary>
        internal bool TrySetFrom(Task<T> task) =>
            task.IsCanceled ? TrySetCanceled() : task.IsFaulted ? TrySetException(task.Exception.InnerException) : TrySetResult(task.Result);

        /// <summary>Until the task completes, checks the token once a frame and cancels the task when it is cancelled.</summary>
        internal void CancelOnFrame(CancellationToken cancellationToken)
        {
            if (!cancellationToken.CanBeCanceled || _source.Task.IsCompleted) return;
            EngineLoop.AddUpdateAction(() =>
            {
                if (_source.Task.IsCompleted) return false;
                if (cancellationToken.IsCancellationRequested) TrySetCanceled(cancellationToken);
                return !_source.Task.IsCompleted;
            });
        }
    }
}
