namespace Telbenix.Root
{
    /// <summary>
    /// オンライン用情報
    /// </summary>
    public class OnlineInfo
    {
        /// <summary>
        /// クラス情報
        /// </summary>
        public string classCode = string.Empty;

        /// <summary>
        /// 有効な情報かどうかを返却する
        /// </summary>
        /// <returns></returns>
        public bool IsValidInfo() => string.IsNullOrEmpty(classCode) is false;
    }
}
