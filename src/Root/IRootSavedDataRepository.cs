namespace Telbenix.Root
{
    /// <summary>
    /// 保存データリポジトリ(Root.Messaging)
    /// </summary>
    public interface IRootSavedDataRepository
    {
        #region Method

        /// <summary>
        /// 保存データを取得する
        /// </summary>
        /// <returns>保存データ</returns>
        SavedData GetSavedData();

        /// <summary>
        /// 保存データを保存する
        /// </summary>
        void SaveSavedData();

        #endregion
    }
}
