/*
 * Maps closed types to MessagePack formatters. GetFormatter<T> reads a per-type static cache, and
 * the cache's static constructor asks the helper once. The helper looks the type up in a
 * dictionary and builds the matching formatter. Only OpPacketBase is registered here, and any
 * other type yields a null formatter.
 */
#pragma warning disable 219

#pragma warning disable 168

namespace MessagePack {
    using System;
    using System.Buffers;
    using MessagePack;
    
    internal class GeneratedMessagePackResolver : global::MessagePack.IFormatterResolver
    {
        public static readonly global::MessagePack.IFormatterResolver Instance = new GeneratedMessagePackResolver();

        GeneratedMessagePackResolver()
        {
        }

        public global::MessagePack.Formatters.IMessagePackFormatter<T> GetFormatter<T>()
        {
            // The lookup runs once per T, in FormatterCache's static constructor; later calls only
            // read the stored field.
            return FormatterCache<T>.Formatter;
        }

        private static class FormatterCache<T>
        {
            internal static readonly global::MessagePack.Formatters.IMessagePackFormatter<T> Formatter;

            static FormatterCache()
            {
                var f = GeneratedMessagePackResolverGetFormatterHelper.GetFormatter(typeof(T));
                if (f != null)
                {
                    Formatter = (global::MessagePack.Formatters.IMessagePackFormatter<T>)f;
                }
            }
        }
        private static class GeneratedMessagePackResolverGetFormatterHelper
        {
            private static readonly global::System.Collections.Generic.Dictionary<global::System.Type, int> closedTypeLookup;

            static GeneratedMessagePackResolverGetFormatterHelper()
            {
                closedTypeLookup = new global::System.Collections.Generic.Dictionary<global::System.Type, int>(1)
                {
                    {typeof(global::Telbenix.Core.OpPacketBase), 0 }
                };
            }

            internal static object GetFormatter(Type t)
            {
                int key;
                // An unregistered type returns null, which leaves Formatter null for that T.
                if (!closedTypeLookup.TryGetValue(t, out key)) return null;

                switch (key)
                {
                    // Case numbers must match the values stored in closedTypeLookup.
                    case 0: return new global::Telbenix.Root.Formatters.Tx.Core.OpPacketBaseFormatter();
                    default: return null;
                }
            }
        }
    }
}
