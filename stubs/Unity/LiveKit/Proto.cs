// Stand-in for the LiveKit Unity SDK's generated protocol types (LiveKit.Proto): the two enums the viewer uses.
namespace LiveKit.Proto
{
    public enum ConnectionState
    {
        ConnDisconnected,
        ConnConnected,
        ConnReconnecting,
    }

    public enum VideoRotation
    {
        _0,
        _90,
        _180,
        _270,
    }
}
