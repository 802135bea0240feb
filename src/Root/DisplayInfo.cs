using UIThemes;

namespace Telbenix.Root
{
    /// <summary>
    /// 表示情報
    /// </summary>
    public class DisplayInfo
    {
        /// <summary>
        /// ソートタイプ
        /// </summary>
        public SortingType sortingType;

        /// <summary>
        /// 分割画面タイプ
        /// </summary>
        public SplitScreenType splitScreenType = SplitScreenType._16;
    }
}
