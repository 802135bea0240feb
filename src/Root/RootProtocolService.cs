/*
 * Supplies TxRootPacketResolver as this project's formatter resolver to the shared protocol
 * service base.
 */
using MessagePack;
using Telbenix.Root.Resolvers;
using Telbenix.Core;

namespace Telbenix.Root
{
    /// <summary>
    /// プロトコルサービス(Root.Messaging)
    /// </summary>
    public sealed class RootProtocolService : ProtocolServiceBase
    {
        protected override IFormatterResolver GetProjectFormatterResolver()
        {
            return TxRootPacketResolver.Instance;
        }
    }
}
