/*
 * Declares no members of its own; everything comes from ServiceBase.
 */
#nullable enable

using Telbenix.Core;

namespace Telbenix.Client
{
    public sealed class ClientCameraService : ServiceBase
    {
    }
}
