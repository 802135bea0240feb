/*
 * Empty packet root; MessagePackObject(false) means members need explicit Key attributes.
 */
using MessagePack;

namespace Telbenix.Core
{
    [MessagePackObject(false)]
    public class OpPacketBase { }
}
