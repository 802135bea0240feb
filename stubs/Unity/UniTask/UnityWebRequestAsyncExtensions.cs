// Stand-in for UniTask's UnityWebRequest extension (Cysharp.Threading.Tasks): ToUniTask on the operation SendWebRequest
// returns, and UnityWebRequestException. The task completes with the request when the operation does (on the main
// thread); as in UniTask, a request that ended in a connection, protocol or data processing error faults it with
// UnityWebRequestException (the request's result and error are set either way); a cancelled token ends the wait,
// checked once a frame.
using System;
using System.Threading;
using UnityEngine.Networking;

namespace Cysharp.Threading.Tasks
{
    public static class UnityWebRequestAsyncExtensions
    {
        public static UniTask<UnityWebRequest> ToUniTask(this UnityWebRequestAsyncOperation asyncOperation, IProgress<float> progress = null, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            var source = new UniTaskCompletionSource<UnityWebRequest>();
            if (cancellationToken.IsCancellationRequested)
            {
                source.TrySetCanceled(cancellationToken);
                return source.Task;
            }
            asyncOperation.completed += _ =>
            {
                var request = asyncOperation.webRequest;
                if (request.result == UnityWebRequest.Result.Success)
                {
                    progress?.Report(1f);
                    source.TrySetResult(request);
                }
                else
                {
                    source.TrySetException(new UnityWebRequestException(request));
                }
            };
            source.CancelOnFrame(cancellationToken);
            return source.Task;
        }
    }

    public class UnityWebRequestException : Exception
    {
        public UnityWebRequestException(UnityWebRequest unityWebRequest) : base(unityWebRequest.error)
        {
            UnityWebRequest = unityWebRequest;
        }

        public UnityWebRequest UnityWebRequest { get; }
    }
}
