// The host: plays the Unity player's part. It sets what the player sets (persistentDataPath, version, the working
// directory), runs the [RuntimeInitializeOnLoadMethod]s, opens the root scene and runs frames at
// Application.targetFrameRate until Application.Quit, reading console commands between frames.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Telbenix.Root;
using Telbenix.Utility;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Player
{
    public static class Program
    {
        public static int Main()
        {
            var options = CommandLineParser.Parse();
            Application.persistentDataPath = Path.GetFullPath(options.GetValueOrDefault("persistentDataPath",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telbenix", "VRViewer")));
            if (options.HasParameter("remoteContent")) Addressables.RemoteContentFolder = Path.GetFullPath(options.GetParameterString("remoteContent"));
            // A double-clicked player runs in its own folder.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            Start(Config(options), options.GetValueOrDefault("version", "1.0.0"));

            var console = new PlayerConsole(Console.Out);
            new Thread(() => console.ReadCommands(Console.In)) { IsBackground = true }.Start();
            var clock = Stopwatch.StartNew();
            double next = 0;
            while (!EngineLoop.HasQuit)
            {
                var frameTime = 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 30);
                EngineLoop.RunFrame((float)frameTime);
                console.RunPending();
                next += frameTime;
                var wait = next - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            Serilog.Log.CloseAndFlush();
            return 0;
        }

        /// <summary>The config the root scene carries: the media server's key and secret and the frame rate.</summary>
        public static VRViewerConfig Config(Dictionary<string, string> options)
        {
            var config = new VRViewerConfig
            {
                apiKey = options.GetValueOrDefault("apiKey", string.Empty),
                apiSecret = options.GetValueOrDefault("apiSecret", string.Empty),
            };
            if (options.HasParameter("frameRate")) config.targetFrameRate = options.GetParameterInt("frameRate");
            return config;
        }

        /// <summary>What the player does before the first frame: start-up methods, then the root scene.</summary>
        public static void Start(VRViewerConfig config, string version)
        {
            Application.version = version;
            EngineLoop.RunRuntimeInitializeMethods(typeof(Telbenix.Core.SceneScope).Assembly, typeof(EngineLoop).Assembly);
            EngineLoop.ActivateScene(Scenes.CreateRootScene(config));
        }
    }
}
