/*
 * Keeps static flags describing application shutdown so code can tell normal play from teardown.
 * The flags reset at subsystem registration, and the quitting event or SafeQuit raises the quit
 * flag.
 */
using UnityEngine;

namespace Telbenix.Utility
{
    public static class ApplicationExtensions
    {
        private static bool _isQuitting;
        
        private static bool _isEditorExitingPlayMode;
        
        [RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Initialize()
        {
            _isQuitting = false;
            _isEditorExitingPlayMode = false;
            
            Application.quitting += () => _isQuitting = true;
        }
        
        public static bool IsQuitting()
        {
            return _isQuitting;
        }
        
        public static bool IsEditorExitingPlayMode()
        {
            return _isEditorExitingPlayMode;
        }
        
        public static bool IsRunningNormally()
        {
            // True only while playing with neither flag set.
            return (Application.isPlaying && !_isQuitting && !_isEditorExitingPlayMode);
        }
        
        public static void SafeQuit()
        {
            // Raised before calling Quit so checks made during shutdown already see it.
            _isQuitting = true;
            Application.Quit();
        }
    }
}
