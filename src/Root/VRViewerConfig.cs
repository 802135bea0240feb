namespace Telbenix.Root
{
    /// <summary>
    /// ビューワー設定
    /// </summary>
    public sealed class VRViewerConfig
    {
        #region Field

        /// <summary>
        /// 垂直同期(1で有効化)
        /// </summary>
        public int vSyncCount;

        /// <summary>
        /// フレームレート
        /// </summary>
        public int targetFrameRate = 30;

        /// <summary>
        /// APIキー
        /// </summary>
        public string apiKey = string.Empty;

        /// <summary>
        /// APIシークレット
        /// </summary>
        public string apiSecret = string.Empty;

        #endregion
    }
}
