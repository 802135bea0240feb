namespace Telbenix.Root
{
    /// <summary>
    /// テーマ
    ///
    /// 名前がそのままテーマ管理オブジェクトのバリエーション名になる
    /// </summary>
    public enum Theme
    {
        /// <summary>
        /// 既定テーマ
        /// </summary>
        DEFAULT,
    }
}
