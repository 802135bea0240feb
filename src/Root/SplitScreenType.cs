/*
 * Split-screen layouts numbered 0 to 7, matching the top menu's dropdown option indices.
 */
namespace Telbenix.Root
{
    /// <summary>
    /// 分割画面タイプ(数字は画面の分割数)
    /// </summary>
    public enum SplitScreenType
    {
        _1,
        _4,
        _9,
        _16,
        _25,
        _36,
        _64,
        _100,
    }
}
