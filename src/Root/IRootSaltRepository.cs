namespace Telbenix.Root
{
    /// <summary>
    /// ソルトリポジトリ(Root.Messaging)
    /// </summary>
    public interface IRootSaltRepository
    {
        #region Method

        /// <summary>
        /// Base64形式でエンコードされたソルトを取得する
        /// </summary>
        /// <param name="key">鍵(データ保存単位に合わせた文字列)</param>
        /// <returns>Base64形式でエンコードされたソルト(失敗時は空文字列)</returns>
        string GetBase64Salt(string key);

        #endregion
    }
}
