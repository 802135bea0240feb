/*
 * Forwards every message Unity logs to a Serilog file sink. OnInitialized subscribes a handler to
 * Unity's threaded log event, registers its unsubscription for disposal, and replaces the global
 * Serilog logger with a rolling file logger under the persistent data folder. Each Unity log type
 * is mapped to a Serilog level.
 */
using System.IO;
using Serilog;
using Serilog.Events;
using Sirenix.Serialization;
using Telbenix.Core;
using UnityEngine;

namespace Telbenix.Root
{
    /// <summary>
    /// ログを記録するオブジェクト(Root.Messaging)
    /// </summary>
    public sealed class RootSerialLogObject : LogObjectBase
    {
        #region Method

        /// <summary>
        /// ログファイルの最大サイズ(バイト)を取得する
        /// </summary>
        /// <returns></returns>
        long GetFileSizeLimitBytes() => _logMaxFileSizeMB * 1024 * 1024;

        /// <summary>
        /// ログファイルの最大保存数を取得する
        /// </summary>
        /// <returns></returns>
        int GetRetainedFileCountLimit() => _logMaxRollCount;

        #endregion

        #region LifecycleMethod

        /// <summary>
        /// 初期化時コールバック
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            // The unsubscription is registered before subscribing and is disposed first, so the
            // handler is detached before other disposables run.
            AddToFirstDisposable(R3.Disposable.Create(() => { Application.logMessageReceivedThreaded -= OnUnityLogMessageReceived; }));

            Application.logMessageReceivedThreaded += OnUnityLogMessageReceived;

            var filePath = Path.Combine(Application.persistentDataPath, "logs", "log_");

            // Files roll daily and also when one reaches the size limit, which is 10 MB by default
            // (10 * 1024 * 1024 = 10485760 bytes). At most _logMaxRollCount files are kept (5 by
            // default), and shared lets more than one process write to the same file.
            Log.Logger = new LoggerConfiguration().WriteTo.File(filePath, LogEventLevel.Verbose, "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                                                fileSizeLimitBytes: GetFileSizeLimitBytes(), shared: true,
                                                                rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true,
                                                                retainedFileCountLimit: GetRetainedFileCountLimit()).CreateLogger();
        }

        /// <summary>
        /// This can run on whichever thread logged the message, and it touches only the static
        /// Serilog logger.
        /// </summary>
        void OnUnityLogMessageReceived(string condition, string stackTrace, LogType logType)
        {
            switch (logType)
            {
                case LogType.Log:
                    Log.Information($"{condition}\n{stackTrace}");
                    break;
                case LogType.Warning:
                    Log.Warning($"{condition}\n{stackTrace}");
                    break;
                // Asserts are logged as errors, and exceptions and any unknown type as fatal.
                case LogType.Error:
                case LogType.Assert:
                    Log.Error($"{condition}\n{stackTrace}");
                    break;
                case LogType.Exception:
                    Log.Fatal($"{condition}\n{stackTrace}");
                    break;
                default:
                    Log.Fatal($"{condition}\n{stackTrace}");
                    break;
            }
        }

        #endregion

        #region SerializeFields

        /// <summary>
        /// ログファイルの最大サイズ(メガバイト)
        /// </summary>
        [OdinSerialize] readonly int _logMaxFileSizeMB = 10;

        /// <summary>
        /// ログファイルの最大保存数
        /// </summary>
        [OdinSerialize] readonly int _logMaxRollCount = 5;

        #endregion
    }
}
