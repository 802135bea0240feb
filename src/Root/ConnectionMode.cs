namespace Telbenix.Root
{
    /// <summary>
    /// 接続モード
    /// </summary>
    public enum ConnectionMode
    {
        /// <summary>
        /// オンライン(クラス番号でバックエンドから接続先を取得する)
        /// </summary>
        ONLINE,

        /// <summary>
        /// オフライン(保存したサーバーIPとポート番号に接続する)
        /// </summary>
        OFFLINE,

        /// <summary>
        /// アクセストークンパネル
        /// </summary>
        AccessTokenPanel,
    }
}
