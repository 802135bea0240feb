// Stand-in for Odin Inspector / Odin Serializer (Sirenix): SerializedMonoBehaviour, the [OdinSerialize] marker
// (the engine stand-in copies such fields on Instantiate, by the attribute's name), and the two
// Sirenix.Utilities extensions the scripts call.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Sirenix.OdinInspector
{
    public abstract class SerializedMonoBehaviour : MonoBehaviour { }
}

namespace Sirenix.Serialization
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class OdinSerializeAttribute : Attribute { }
}

namespace Sirenix.Utilities
{
    public static class LinqExtensions
    {
        /// <summary>Runs the action on every element at once and returns the source.</summary>
        public static IEnumerable<T> ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source) action(item);
            return source;
        }
    }

    public static class MemberInfoExtensions
    {
        /// <summary>The first attribute of type T declared on the member itself (not inherited), or null.</summary>
        public static T GetAttribute<T>(this ICustomAttributeProvider member) where T : Attribute
        {
            var attributes = member.GetCustomAttributes(typeof(T), false);
            return attributes.Length > 0 ? (T)attributes[0] : null;
        }
    }
}
