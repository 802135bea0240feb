// Stand-in for UniTask's extension methods on UniTask (Cysharp.Threading.Tasks.UniTaskExtensions): Forget,
// ContinueWith, AttachExternalCancellation and Timeout. Timeout is measured in engine time (Time.time), checked
// once a frame in the update phase.
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public static class UniTaskExtensions
    {
        #region Forget

        /// <summary>Lets the task run unobserved: a fault is logged with Debug.LogException, cancellation is ignored.</summary>
        public static void Forget(this UniTask task)
        {
            task.AsTask().ContinueWith(LogFault, TaskContinuationOptions.ExecuteSynchronously);
        }

        static void LogFault(Task task)
        {
            if (task.IsFaulted && task.Exception.InnerException is not OperationCanceledException)
            {
                Debug.LogException(task.Exception.InnerException);
            }
        }

        #endregion

        #region ContinueWith

        public static async UniTask ContinueWith(this UniTask task, Action continuationFunction)
        {
            await task;
            continuationFunction();
        }

        public static async UniTask ContinueWith<T>(this UniTask<T> task, Action<T> continuationFunction)
        {
            continuationFunction(await task);
        }

        #endregion

        #region Cancellation and timeout

        /// <summary>Completes as the task does, or as cancelled as soon as the token is cancelled; the task itself runs on.</summary>
        public static UniTask<T> AttachExternalCancellation<T>(this UniTask<T> task, CancellationToken cancellationToken)
        {
            if (!cancellationToken.CanBeCanceled) return task;
            var source = new UniTaskCompletionSource<T>();
            var registration = cancellationToken.Register(() => source.TrySetCanceled(cancellationToken));
            task.AsTask().ContinueWith(t =>
            {
                registration.Dispose();
                source.TrySetFrom(t);
            }, TaskContinuationOptions.ExecuteSynchronously);
            return source.Task;
        }

        /// <summary>Completes as the task does, or throws TimeoutException once the engine time has passed first.</summary>
        public static UniTask Timeout(this UniTask task, TimeSpan timeout)
        {
            var source = new UniTaskCompletionSource();
            task.AsTask().ContinueWith(t => source.TrySetFrom(t), TaskContinuationOptions.ExecuteSynchronously);
            FailAfter(timeout, source.Task.AsTask(), () => source.TrySetException(new TimeoutException()));
            return source.Task;
        }

        /// <summary>Completes as the task does, or throws TimeoutException once the engine time has passed first.</summary>
        public static UniTask<T> Timeout<T>(this UniTask<T> task, TimeSpan timeout)
        {
            var source = new UniTaskCompletionSource<T>();
            task.AsTask().ContinueWith(t => source.TrySetFrom(t), TaskContinuationOptions.ExecuteSynchronously);
            FailAfter(timeout, source.Task.AsTask(), () => source.TrySetException(new TimeoutException()));
            return source.Task;
        }

        /// <summary>Calls fail in the first frame update at which the timeout has passed in engine time, unless the task finished first.</summary>
        static void FailAfter(TimeSpan timeout, Task task, Func<bool> fail)
        {
            float start = Time.time;
            EngineLoop.AddUpdateAction(() =>
            {
                if (task.IsCompleted) return false;
                if (Time.time - start < timeout.TotalSeconds) return true;
                fail();
                return false;
            });
        }

        #endregion
    }
}
