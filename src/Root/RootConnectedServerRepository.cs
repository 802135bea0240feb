using JetBrains.Annotations;

namespace Telbenix.Root
{
    /// <summary>
    /// サーバー接続情報リポジトリ(Root.Messaging)
    ///
    /// アプリの起動中のみ有効
    /// </summary>
    [UsedImplicitly]
    public sealed class RootConnectedServerRepository : RootRepositoryBase, IRootConnectedServerRepository
    {
        #region Field

        /// <summary>
        /// サーバーのIPアドレス
        /// </summary>
        string _serverIp = string.Empty;

        /// <summary>
        /// サーバーのポート番号
        /// </summary>
        int _serverPort;

        /// <summary>
        /// クラス番号
        /// </summary>
        string _classCode = string.Empty;

        #endregion

        #region Method

        /// <summary>
        /// サーバーのIPアドレスを取得する
        /// </summary>
        /// <returns>サーバーIP</returns>
        public string GetServerIp() => _serverIp;

        /// <summary>
        /// サーバーのIPアドレスを設定する
        /// </summary>
        /// <param name="serverIp">サーバーIP</param>
        public void SetServerIp(string serverIp) => _serverIp = serverIp;

        /// <summary>
        /// サーバーのポート番号を取得する
        /// </summary>
        /// <returns>ポート番号</returns>
        public int GetServerPort() => _serverPort;

        /// <summary>
        /// サーバーのポート番号を設定する
        /// </summary>
        /// <param name="serverPort">ポート番号</param>
        public void SetServerPort(int serverPort) => _serverPort = serverPort;

        /// <summary>
        /// クラス番号を取得する
        /// </summary>
        /// <returns>クラス番号</returns>
        public string GetClassCode() => _classCode;

        /// <summary>
        /// クラス番号を設定する
        /// </summary>
        /// <param name="classCode">クラス番号</param>
        public void SetClassCode(string classCode) => _classCode = classCode;

        #endregion
    }
}
