// Stand-in for UniTask's extensions on Unity's AsyncOperation (Cysharp.Threading.Tasks.UnityAsyncExtensions): awaiting
// an AsyncOperation directly, and ToUniTask. The operation is checked once a frame in the update phase, as UniTask
// checks it in the player loop; a cancelled token ends the wait with OperationCanceledException.
using System;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public static class UnityAsyncExtensions
    {
        public static UniTask.Awaiter GetAwaiter(this AsyncOperation asyncOperation) => asyncOperation.ToUniTask().GetAwaiter();

        public static UniTask ToUniTask(this AsyncOperation asyncOperation, IProgress<float> progress = null, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested) return UniTask.FromCanceled(cancellationToken);
            if (asyncOperation.isDone) return default;
            return UniTask.WaitFrames(() =>
            {
                progress?.Report(asyncOperation.progress);
                return asyncOperation.isDone;
            }, cancellationToken);
        }
    }
}
