// Stand-in for UnityEngine.Application, Time, Debug, LogType, QualitySettings, Resources, SystemInfo and
// AsyncOperation. The host sets persistentDataPath and version; Quit raises quitting and ends the loop.
using System;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event Action quitting;
        public static event LogCallback logMessageReceivedThreaded;

        public static int targetFrameRate { get; set; } = -1;
        public static bool isPlaying { get; internal set; }
        /// <summary>Set by the host, as the player sets it from the company and product names.</summary>
        public static string persistentDataPath { get; set; } = string.Empty;
        /// <summary>Set by the host, as the build sets it from the player settings.</summary>
        public static string version { get; set; } = "1.0.0";

        public static void Quit()
        {
            if (EngineLoop.HasQuit) return;
            EngineLoop.HasQuit = true;
            quitting?.Invoke();
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float delta)
        {
            deltaTime = delta * timeScale;
            unscaledTime += delta;
            time += deltaTime;
            frameCount++;
        }

        internal static void Reset()
        {
            deltaTime = time = unscaledTime = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Write(message, LogType.Log);
        public static void LogWarning(object message) => Write(message, LogType.Warning);
        public static void LogError(object message) => Write(message, LogType.Error);
        public static void LogException(Exception exception) => Write(exception, LogType.Exception);

        static void Write(object message, LogType type)
        {
            var text = message is Exception e ? $"{e.GetType().Name}: {e.Message}" : message?.ToString() ?? "Null";
            var stackTrace = message is Exception ex ? ex.ToString() : string.Empty;
            Console.Error.WriteLine($"[{type}] {text}");
            Application.RaiseLog(text, stackTrace, type);
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// A stable identifier of this installation, from the machine, the user and the data folder, as Unity derives
        /// one from the hardware; two players with their own data folders are two devices.
        /// </summary>
        public static string deviceUniqueIdentifier =>
            Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}/{Environment.UserName}/{Application.persistentDataPath}"))).ToLowerInvariant();
    }

    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> _completed;

        public bool isDone { get; private set; }
        public float progress => isDone ? 1f : 0f;

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone) value(this);
                else _completed += value;
            }
            remove => _completed -= value;
        }

        /// <summary>Stand-in only: the engine part doing the work marks the operation done.</summary>
        internal void Complete()
        {
            if (isDone) return;
            isDone = true;
            _completed?.Invoke(this);
        }
    }

    public static class Resources
    {
        /// <summary>Nothing is cached by the stand-in, so the operation completes on the next frame.</summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            EngineLoop.Context.Post(_ => op.Complete(), null);
            return op;
        }
    }
}

namespace UnityEngine
{
    public static class RectTransformUtility
    {
        /// <summary>
        /// Screen space has its origin at the bottom left of the root rect; a rect's centre lies at the root's centre
        /// plus the anchored positions of the rect and its parents below the root. The camera plays no part with no
        /// renderer.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            var centre = Vector2.zero;
            Transform t = rect;
            for (; t.parent != null; t = t.parent) centre += ((RectTransform)t).anchoredPosition;
            var root = (RectTransform)t;
            centre += new Vector2(root.sizeDelta.x * 0.5f, root.sizeDelta.y * 0.5f);
            localPoint = screenPoint - centre;
            return true;
        }
    }
}
