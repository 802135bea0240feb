/*
 * Adds no members; all behaviour comes from PatchServiceBase.
 */
using Telbenix.Core;

namespace Telbenix.Client
{
    public sealed class ClientPatchService : PatchServiceBase
    {
    }
}
