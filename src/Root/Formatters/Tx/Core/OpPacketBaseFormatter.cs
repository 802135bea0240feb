/*
 * Serializes OpPacketBase as nil or an empty MessagePack array, and reads it back as null or a new
 * default instance.
 */
using global::MessagePack;
using global::MessagePack.Formatters;
using global::Telbenix.Core;

#pragma warning disable 219

#pragma warning disable 168

namespace Telbenix.Root.Formatters.Tx.Core
{
    using global::System.Buffers;
    using global::MessagePack;

    public sealed class OpPacketBaseFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::Telbenix.Core.OpPacketBase>
    {

        // OpPacketBase
        public void Serialize(ref MessagePackWriter writer, global::Telbenix.Core.OpPacketBase value, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            // No members are written, so a non-null packet always becomes a zero-length array.
            writer.WriteArrayHeader(0);
        }

        public global::Telbenix.Core.OpPacketBase Deserialize(ref MessagePackReader reader, global::MessagePack.MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return null;
            }

            // The value that follows is skipped unread, so any payload, even a non-empty array,
            // still yields a fresh OpPacketBase.
            reader.Skip();
            return new global::Telbenix.Core.OpPacketBase();
        }
    }

}
