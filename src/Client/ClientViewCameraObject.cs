/*
 * Adds no members of its own; the camera lookup comes from ClientCameraObjectBase.
 */
#nullable enable

namespace Telbenix.Client
{
    public sealed class ClientViewCameraObject : ClientCameraObjectBase
    {
    }
}
