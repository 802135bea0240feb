/*
 * Adds no members of its own; the cached camera lookup comes from ClientCameraObjectBase.
 */
#nullable enable

namespace Telbenix.Client
{
    public sealed class ClientActionCameraObject : ClientCameraObjectBase
    {
    }
}
