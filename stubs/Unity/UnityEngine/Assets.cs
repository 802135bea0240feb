// Stand-in for Unity's assets and plain components with no renderer behind them: Shader, Material (its stored
// properties and keywords), Texture, Texture2D, Sprite, AnimationClip with AnimationCurve (curves that set
// properties of objects under the animated one), Renderer, SpriteRenderer, Camera, Animator, AudioSource, Canvas,
// CanvasGroup.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> _ids = new();

        public static int PropertyToID(string name)
        {
            lock (_ids)
            {
                if (!_ids.TryGetValue(name, out var id)) _ids[name] = id = _ids.Count + 1;
                return id;
            }
        }

        /// <summary>
        /// Always returns a new Shader with the given name, even for a name no shader has; Unity's
        /// Shader.Find returns null when it finds no shader.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Material : Object
    {
        [SerializeField] Shader _shader;
        [SerializeField] Dictionary<int, object> _properties = new();
        // a list, so Instantiate's copy of serialized fields carries the keywords over
        [SerializeField] List<string> _keywords = new();

        public Material(Shader shader)
        {
            _shader = shader;
            name = shader?.name ?? string.Empty;
        }

        public Material(Material source) : this(source.shader)
        {
            _properties = new Dictionary<int, object>(source._properties);
            _keywords = new List<string>(source._keywords);
        }

        Material() { }

        public Shader shader => _shader;

        public void SetFloat(int nameID, float value) => _properties[nameID] = value;
        public float GetFloat(int nameID) => _properties.TryGetValue(nameID, out var v) ? (float)v : 0f;
        public void SetColor(int nameID, Color value) => _properties[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => _properties[nameID] = value;
        public void EnableKeyword(string keyword)
        {
            if (!_keywords.Contains(keyword)) _keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public sealed class Sprite : Object { }

    public sealed class Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    public sealed class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        /// <summary>Linear between keys, held before the first and after the last.</summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                if (time <= keys[i].time)
                {
                    var a = keys[i - 1];
                    var b = keys[i];
                    // Straight lines between neighbouring keys; Unity's AnimationCurve
                    // interpolates with each key's in and out tangents, so values between keys can
                    // differ from this stub's.
                    return b.time == a.time ? b.value : a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time);
                }
            }
            return keys[^1].value;
        }
    }

    /// <summary>
    /// Curves name an object by its path under the animated one ("" for itself), a type (GameObject or a
    /// component) and a property: "m_IsActive" of a GameObject, or a property of a component such as "alpha" of
    /// a CanvasGroup.
    /// </summary>
    public sealed class AnimationClip : Object
    {
        readonly List<(string path, Type type, string property, AnimationCurve curve)> _curves = new();

        public float length { get; set; }

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            _curves.Add((relativePath, type, propertyName, curve));
            length = Math.Max(length, curve.keys.Length == 0 ? 0f : curve.keys.Max(k => k.time));
        }

        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var (path, type, property, curve) in _curves)
            {
                var target = string.IsNullOrEmpty(path) ? go.transform : go.transform.Find(path);
                if (target == null) continue;
                var value = curve.Evaluate(time);
                if (type == typeof(GameObject) && property == "m_IsActive")
                {
                    target.gameObject.SetActive(value > 0.5f);
                    continue;
                }
                var component = target.gameObject.GetComponent(type);
                var prop = component == null ? null : type.GetProperty(property);
                prop?.SetValue(component, prop.PropertyType == typeof(bool) ? value > 0.5f : (object)value);
            }
        }
    }

    public class Renderer : Component
    {
        public Material material { get; set; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }

    /// <summary>
    /// Camera has no members in this stub, while Unity's Camera carries its projection, culling and
    /// rendering settings.
    /// </summary>
    public sealed class Camera : Behaviour { }

    public sealed class Animator : Behaviour { }

    public sealed class AudioSource : Behaviour
    {
        public bool mute { get; set; }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public Camera worldCamera { get; set; }
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}
