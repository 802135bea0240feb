namespace Telbenix.Root
{
    /// <summary>
    /// ソートタイプ
    /// </summary>
    public enum SortingType
    {
        /// <summary>
        /// 入室順
        /// </summary>
        IN_ENTRANCE_ORDER,

        /// <summary>
        /// 名前の昇順
        /// </summary>
        NAME_ASC,
    }
}
