/*
 * Converts a split-screen cell count into the number of cells per row and per column.
 */
namespace Telbenix.Root
{
    /// <summary>
    /// 分割画面の機能を提供する静的クラス
    /// </summary>
    public static class SplitScreen
    {
        #region Method

        /// <summary>
        /// 分割画面タイプを横と縦の分割数に変換する
        /// </summary>
        /// <param name="splitScreenType">分割画面タイプ</param>
        /// <returns>分割数(1..10が返却される)</returns>
        public static int ConvertSplitScreenTypeToConstraintCount(SplitScreenType splitScreenType)
        {
            // Each result is the square root of the cell total, so _64 gives 8 for an 8 x 8 grid;
            // an unlisted value falls back to 4, the same as _16.
            return splitScreenType switch
            {
                SplitScreenType._1   => 1,
                SplitScreenType._4   => 2,
                SplitScreenType._9   => 3,
                SplitScreenType._16  => 4,
                SplitScreenType._25  => 5,
                SplitScreenType._36  => 6,
                SplitScreenType._64  => 8,
                SplitScreenType._100 => 10,
                _                    => 4
            };
        }

        #endregion
    }
}
