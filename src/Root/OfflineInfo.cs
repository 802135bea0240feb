namespace Telbenix.Root
{
    /// <summary>
    /// オフライン用情報
    /// </summary>
    public class OfflineInfo
    {
        /// <summary>
        /// TCPサーバーのポート番号既定値
        /// </summary>
        public static readonly int DEFAULT_SERVER_TCP_PORT = 7880;

        /// <summary>
        /// サーバーIP
        /// </summary>
        public string serverIp = string.Empty;

        /// <summary>
        /// TCPサーバーのポート番号
        /// </summary>
        public int serverPort = DEFAULT_SERVER_TCP_PORT;

        /// <summary>
        /// クラス情報
        /// </summary>
        public string classCode = string.Empty;

        /// <summary>
        /// 有効な情報かどうかを返却する
        /// </summary>
        /// <returns></returns>
        public bool IsValidInfo() => (string.IsNullOrEmpty(serverIp) is false) && (serverPort is > 0 and <= 60000) && (string.IsNullOrEmpty(classCode) is false);
    }
}
