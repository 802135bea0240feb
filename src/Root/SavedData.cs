namespace Telbenix.Root
{
    /// <summary>
    /// 保存データ
    /// </summary>
    public class SavedData
    {
        /// <summary>
        /// テーマ
        /// </summary>
        public Theme theme;

        /// <summary>
        /// 接続状態
        /// </summary>
        public ConnectionMode connectionMode;

        /// <summary>
        /// 自動エントリー状態
        /// </summary>
        public bool autoEnter;

        /// <summary>
        /// オンライン用情報
        /// </summary>
        public OnlineInfo onlineInfo = new();

        /// <summary>
        /// オフライン用情報
        /// </summary>
        public OfflineInfo offlineInfo = new();

        /// <summary>
        /// 表示情報
        /// </summary>
        public DisplayInfo displayInfo = new();
    }
}
