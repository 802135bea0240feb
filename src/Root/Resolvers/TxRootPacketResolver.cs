using Telbenix.Core;

namespace Telbenix.Root.Resolvers
{
    /// <summary>
    /// Resolver that supplies a formatter only for OpPacketBase itself. Every other type gets null,
    /// so a composite resolver moves on to its next resolver.
    /// </summary>
    public class TxRootPacketResolver : MessagePack.IFormatterResolver
    {
        /// <summary>
        /// The constructor is private, so the shared Instance below is the only instance.
        /// </summary>
        private TxRootPacketResolver() { }
        
        /// <summary>
        /// This is exposed as the interface type so it can be passed directly into a composite
        /// resolver.
        /// </summary>
        public static readonly MessagePack.IFormatterResolver Instance = new TxRootPacketResolver();

        /// <summary>
        /// MessagePack의 Formatter 해석자에서 Formatter 가져오기
        /// </summary>
        /// <typeparam name="T">OpPacket Type</typeparam>
        /// <returns>OpPacket Type에 대응하는 OpPacketFormatter</returns>
        public MessagePack.Formatters.IMessagePackFormatter<T> GetFormatter<T>()
        {
            // This reads the per-T static cache. The helper lookup runs once per closed T, and
            // every later call is just a field read.
            return FormatterCache<T>.Formatter;
        }

        
        /// <summary>
        /// Formatter<T>를 제네릭 메서드에 전달하지 않도록함.
        /// Resolver에서의 솔루션임.
        /// </summary>
        /// <typeparam name="T">OpPacket Type</typeparam>
        private static class FormatterCache<T>
        {
            /// <summary>
            /// 정적 생성자에서 Formatter 초기화.
            /// 초기화는 레이지 초기화를 수행해 첫 접근 시 초기화됨.
            /// </summary>
            internal static readonly MessagePack.Formatters.IMessagePackFormatter<T> Formatter;

            /// <summary>
            /// FormatterCache 생성
            /// Formatter가 지원되는 타입이면 캐싱함.
            /// </summary>
            static FormatterCache()
            {
                // This runs once per closed T, the first time that T is touched. A null result
                // leaves Formatter null, which tells MessagePack that this resolver does not
                // handle T.
                object formatter = TxRootPacketResolverGetFormatterHelper.GetFormatter(typeof(T));
                if (formatter != null)
                {
                    // The cast holds because the helper only returns a formatter built for the
                    // exact type it was asked about.
                    FormatterCache<T>.Formatter = (MessagePack.Formatters.IMessagePackFormatter<T>)formatter;
                }
            }
        }
    }

    /// <summary>
    /// 타입에 맞는 Formatter 찾기 Helper 클래스
    /// Dictionary Lookup을 캐싱하고 각 `타입 == <OpPacketBase>`에서 적절한 Formatter를 반환함.
    /// </summary>
    static class TxRootPacketResolverGetFormatterHelper
    {
        /// <summary>
        /// Maps a type to a small integer key that the switch in GetFormatter turns into a
        /// formatter. Keys added here must have a matching switch arm.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<System.Type, int> lookup;
        static TxRootPacketResolverGetFormatterHelper()
        {
            // Dictionary(Capacity)
            lookup = new System.Collections.Generic.Dictionary<System.Type, int>(1) {
                { typeof(global::Telbenix.Core.OpPacketBase), 0 }
            };
        }

        /// <summary>
        /// Matches the exact type only. A class derived from OpPacketBase is not in the map and
        /// gets null here.
        /// </summary>
        internal static object GetFormatter(System.Type t)
        {
            if (!lookup.TryGetValue(t, out int value))
            {
                // An unknown type returns null rather than throwing, so other resolvers still get
                // a chance.
                return null;
            }

            // A key without an arm also falls through to null, the same result as an unknown type.
            return value switch
            {
                0 => new global::Telbenix.Root.Formatters.Tx.Core.OpPacketBaseFormatter(),
                _ => null,
            };
        }
    }
}
