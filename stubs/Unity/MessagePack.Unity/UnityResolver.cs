// Stand-in for MessagePack's Unity add-on (MessagePack.Unity): UnityResolver.InstanceWithStandardResolver. The real
// one adds formatters for Unity's value types (Vector3, Color, ...) in front of MessagePack's StandardResolver; no
// packet of this project carries a Unity type, so every type resolves through StandardResolver.
using MessagePack;
using MessagePack.Formatters;
using MessagePack.Resolvers;

namespace MessagePack.Unity
{
    public sealed class UnityResolver : IFormatterResolver
    {
        public static readonly IFormatterResolver InstanceWithStandardResolver = new UnityResolver();

        UnityResolver() { }

        public IMessagePackFormatter<T> GetFormatter<T>() => StandardResolver.Instance.GetFormatter<T>();
    }
}
