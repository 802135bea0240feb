/*
 * Adds no members; all behaviour comes from ViewServiceBase.
 */
using Telbenix.Core;

namespace Telbenix.Client
{
    public sealed class ClientMainSceneViewService : ViewServiceBase
    {
    }
}
