using Telbenix.Core;

namespace Telbenix.Root
{
    /// <summary>
    /// ログサービス(Root.Messaging)
    /// </summary>
    public sealed class RootLogService : LogServiceBase
    {
    }
}
