namespace Telbenix.Root
{
    /// <summary>
    /// サーバー接続情報リポジトリ(Root.Messaging)
    /// </summary>
    public interface IRootConnectedServerRepository
    {
        #region Method

        /// <summary>
        /// サーバーのIPアドレスを取得する
        /// </summary>
        /// <returns>サーバーIP</returns>
        string GetServerIp();

        /// <summary>
        /// サーバーのIPアドレスを設定する
        /// </summary>
        /// <param name="serverIp">サーバーIP</param>
        void SetServerIp(string serverIp);

        /// <summary>
        /// サーバーのポート番号を取得する
        /// </summary>
        /// <returns>ポート番号</returns>
        int GetServerPort();

        /// <summary>
        /// サーバーのポート番号を設定する
        /// </summary>
        /// <param name="serverPort">ポート番号</param>
        void SetServerPort(int serverPort);

        /// <summary>
        /// クラス番号を取得する
        /// </summary>
        /// <returns>クラス番号</returns>
        string GetClassCode();

        /// <summary>
        /// クラス番号を設定する
        /// </summary>
        /// <param name="classCode">クラス番号</param>
        void SetClassCode(string classCode);

        #endregion
    }
}
