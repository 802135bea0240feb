// Stand-in for UniTask (Cysharp.Threading.Tasks): the UniTask, UniTask<T> and UniTaskVoid async return types, their
// awaiters, and the frame waits (Delay, WaitUntil, WaitForEndOfFrame). A UniTask wraps a System.Threading.Tasks.Task;
// awaiting resumes through SynchronizationContext.Current, which on the loop thread is EngineLoop.Context, so every
// await comes back to the main thread as in Unity. Waits are checked once a frame by the engine loop and measured in
// engine time (Time.time, or Time.unscaledTime when the time scale is ignored).
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks.CompilerServices;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    /// <summary>Where in the frame a wait is checked. The stand-in checks every wait in the update phase.</summary>
    public enum PlayerLoopTiming
    {
        Update,
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        readonly Task _task;

        internal UniTask(Task task)
        {
            _task = task;
        }

        /// <summary>The task underneath; a default UniTask is a completed one.</summary>
        internal Task AsTask() => _task ?? Task.CompletedTask;

        public Awaiter GetAwaiter() => new Awaiter(AsTask());

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly Task _task;

            internal Awaiter(Task task)
            {
                _task = task;
            }

            public bool IsCompleted => _task.IsCompleted;

            public void GetResult() => _task.GetAwaiter().GetResult();

            public void OnCompleted(Action continuation) => _task.GetAwaiter().OnCompleted(continuation);

            public void UnsafeOnCompleted(Action continuation) => _task.GetAwaiter().UnsafeOnCompleted(continuation);
        }

        #region Frame waits

        /// <summary>Frame on whose end a WaitForEndOfFrame last completed (see WaitForEndOfFrame).</summary>
        static int _endOfFrameReached = -1;

        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            return WaitEngineTime(delayTimeSpan, ignoreTimeScale, cancellationToken);
        }

        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            return WaitEngineTime(TimeSpan.FromMilliseconds(millisecondsDelay), ignoreTimeScale, cancellationToken);
        }

        /// <summary>Checks the predicate in each frame's update, from the next update on; completes in the frame it holds.</summary>
        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            return WaitFrames(predicate, cancellationToken);
        }

        /// <summary>
        /// Completes at the end of the current frame. Called from a continuation that the end of this frame already
        /// resumed (a loop awaiting it once per frame), it waits for the end of the next frame, as in Unity.
        /// </summary>
        public static UniTask WaitForEndOfFrame(CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested) return FromCanceled(cancellationToken);
            var source = new UniTaskCompletionSource();
            void Complete()
            {
                _endOfFrameReached = Time.frameCount;
                if (cancellationToken.IsCancellationRequested) source.TrySetCanceled(cancellationToken);
                else source.TrySetResult();
            }
            if (_endOfFrameReached == Time.frameCount)
            {
                EngineLoop.AddUpdateAction(() =>
                {
                    EngineLoop.AddEndOfFrameAction(Complete);
                    return false;
                });
            }
            else
            {
                EngineLoop.AddEndOfFrameAction(Complete);
            }
            return source.Task;
        }

        /// <summary>Completes in the first frame update at which the given engine time has passed since the call.</summary>
        internal static UniTask WaitEngineTime(TimeSpan duration, bool ignoreTimeScale, CancellationToken cancellationToken)
        {
            float start = ignoreTimeScale ? Time.unscaledTime : Time.time;
            return WaitFrames(() => (ignoreTimeScale ? Time.unscaledTime : Time.time) - start >= duration.TotalSeconds, cancellationToken);
        }

        /// <summary>
        /// Calls done once in each frame's update until it returns true. A cancelled token ends the wait as cancelled
        /// (checked at the call and then each frame); an exception from done faults it.
        /// </summary>
        internal static UniTask WaitFrames(Func<bool> done, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return FromCanceled(cancellationToken);
            var source = new UniTaskCompletionSource();
            EngineLoop.AddUpdateAction(() =>
            {
                if (cancellationToken.IsCancellationRequested) return !source.TrySetCanceled(cancellationToken);
                try
                {
                    if (!done()) return true;
                }
                catch (Exception exception)
                {
                    return !source.TrySetException(exception);
                }
                source.TrySetResult();
                return false;
            });
            return source.Task;
        }

        internal static UniTask FromCanceled(CancellationToken cancellationToken) => new UniTask(Task.FromCanceled(cancellationToken));

        #endregion
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        readonly Task<T> _task;

        internal UniTask(Task<T> task)
        {
            _task = task;
        }

        internal Task<T> AsTask() => _task ?? Task.FromResult(default(T));

        public Awaiter GetAwaiter() => new Awaiter(AsTask());

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly Task<T> _task;

            internal Awaiter(Task<T> task)
            {
                _task = task;
            }

            public bool IsCompleted => _task.IsCompleted;

            public T GetResult() => _task.GetAwaiter().GetResult();

            public void OnCompleted(Action continuation) => _task.GetAwaiter().OnCompleted(continuation);

            public void UnsafeOnCompleted(Action continuation) => _task.GetAwaiter().UnsafeOnCompleted(continuation);
        }
    }

    /// <summary>
    /// Return type of fire-and-forget async methods: nothing awaits them, so their builder logs a fault with
    /// Debug.LogException and ignores cancellation.
    /// </summary>
    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget()
        {
        }
    }
}
