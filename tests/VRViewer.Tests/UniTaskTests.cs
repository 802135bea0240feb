using System;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace VRViewer.Tests
{
    [Collection("Engine")]
    public class UniTaskTests
    {
        /// <summary>Runs frames of 0.1 s until done; the thread pool may take a while to pick up a Task.Run.</summary>
        static void RunFramesUntil(Func<bool> done)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && clock.Elapsed < TimeSpan.FromSeconds(10))
            {
                EngineLoop.RunFrame(0.1f);
                if (!done()) Thread.Sleep(1);
            }
            Assert.True(done());
        }

        [Fact]
        public void ChainWaitsInEngineTimeAndResumesOnTheLoopThread()
        {
            EngineLoop.Reset();
            EngineLoop.RunFrame(0.1f);
            int loopThread = Environment.CurrentManagedThreadId;
            bool ready = false;
            float delayed = 0f;
            int waitedUntilFrame = 0;
            int resumedThread = 0;

            async UniTask Chain()
            {
                float start = Time.time;
                await UniTask.Delay(TimeSpan.FromSeconds(1));
                delayed = Time.time - start;
                await UniTask.WaitUntil(() => ready);
                waitedUntilFrame = Time.frameCount;
                await Task.Run(() => Thread.Sleep(10));
                resumedThread = Environment.CurrentManagedThreadId;
            }

            var chain = Chain().GetAwaiter();
            RunFramesUntil(() => delayed > 0f);
            Assert.InRange(delayed, 1f, 1.05f);

            EngineLoop.RunFrame(0.1f);
            Assert.Equal(0, waitedUntilFrame);
            ready = true;
            EngineLoop.RunFrame(0.1f);
            Assert.Equal(Time.frameCount, waitedUntilFrame);

            RunFramesUntil(() => chain.IsCompleted);
            chain.GetResult();
            Assert.Equal(loopThread, resumedThread);
        }

        [Fact]
        public void TimeoutThrowsAndCancelledWaitEndsWithCancellation()
        {
            EngineLoop.Reset();
            EngineLoop.RunFrame(0.1f);

            var timedOut = UniTask.WaitUntil(() => false).Timeout(TimeSpan.FromSeconds(0.5)).GetAwaiter();
            for (int i = 0; i < 4; i++) EngineLoop.RunFrame(0.1f);
            Assert.False(timedOut.IsCompleted);
            RunFramesUntil(() => timedOut.IsCompleted);
            Assert.Throws<TimeoutException>(() => timedOut.GetResult());

            using var cts = new CancellationTokenSource();
            var waiting = UniTask.Delay(5000, cancellationToken: cts.Token).GetAwaiter();
            EngineLoop.RunFrame(0.1f);
            cts.Cancel();
            EngineLoop.RunFrame(0.1f);
            Assert.True(waiting.IsCompleted);
            Assert.ThrowsAny<OperationCanceledException>(() => waiting.GetResult());
        }
    }
}
