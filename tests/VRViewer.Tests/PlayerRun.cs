using System;
using System.IO;
using System.Threading;
using Player;
using Telbenix.Root;
using UnityEngine;
using Xunit;

namespace VRViewer.Tests
{
    /// <summary>
    /// One run of the program as the Player starts it, stepped frame by frame: the root scene from the Player's
    /// builders, a data folder of its own, and the console's commands for input. The backend and version list
    /// point at a closed loopback port unless a test names its own.
    /// </summary>
    public sealed class PlayerRun : IDisposable
    {
        public const float FRAME = 1f / 30f;

        public readonly string DataPath;
        readonly PlayerConsole _console = new(TextWriter.Null);

        public PlayerRun(string dataPath = null, VRViewerConfig config = null, string version = "1.0.0")
        {
            EngineLoop.Reset();
            Environment.SetEnvironmentVariable("BACKEND_HOST_ADDRESS", BackendAddress ?? "http://127.0.0.1:9/");
            Environment.SetEnvironmentVariable("VERSION_CHECK_URL", VersionCheckUrl ?? "http://127.0.0.1:9/vr_viewer_config.json");
            DataPath = dataPath ?? Directory.CreateTempSubdirectory("viewer").FullName;
            Application.persistentDataPath = DataPath;
            Program.Start(config ?? new VRViewerConfig(), version);
        }

        /// <summary>Loopback addresses a test's own servers answer on; null for a closed port.</summary>
        public static string BackendAddress, VersionCheckUrl;

        public string Screen => PlayerConsole.Screen();

        /// <summary>Runs a console command (click, type, select, drag) between frames.</summary>
        public void Do(string command) => _console.Run(command);

        public void Frames(float seconds)
        {
            for (float t = 0; t < seconds; t += FRAME) Frame();
        }

        /// <summary>Runs frames until the condition holds, failing after the given engine seconds.</summary>
        public void Until(Func<bool> condition, float seconds = 10f, string what = null)
        {
            for (float t = 0; !condition(); t += FRAME)
            {
                Assert.True(t < seconds, $"timed out waiting for {what ?? "condition"}\n{Screen}");
                Frame();
            }
        }

        public void UntilShown(string text, float seconds = 10f) => Until(() => Screen.Contains(text), seconds, text);

        /// <summary>
        /// A frame, then half a frame of real time: answers from servers on other threads arrive in time as they
        /// would against the engine's own timeouts, at twice the player's speed.
        /// </summary>
        static void Frame()
        {
            EngineLoop.RunFrame(FRAME);
            Thread.Sleep(TimeSpan.FromSeconds(FRAME / 2));
        }

        public void Dispose()
        {
            Application.Quit();
            EngineLoop.RunFrame(FRAME);
            EngineLoop.Reset();
            Serilog.Log.CloseAndFlush();
        }
    }
}
