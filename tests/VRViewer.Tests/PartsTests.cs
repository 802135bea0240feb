/*
 * Tests components on their own, outside the Player's screens. It covers the packet protocol
 * service and its MessagePack resolver, the material effects and their property components, the
 * grid auto-size, the single view divider and the network helpers. Each test builds its
 * GameObjects by hand and fills private serialized fields through Set. It then steps EngineLoop so
 * Awake, Start, Update and destroys run as the engine would. Run pumps frames for the async
 * variants of the protocol calls.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using Cysharp.Threading.Tasks;
using MessagePack;
using Telbenix.Client;
using Telbenix.Core;
using Telbenix.Root;
using Telbenix.Root.Formatters.Tx.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VContainer.Unity;
using Xunit;

namespace VRViewer.Tests
{
    /// <summary>Parts no screen of the Player reaches, each from its own start.</summary>
    [Collection("Engine")]
    public sealed class PartsTests
    {
        /// <summary>
        /// Tagged with opcode 7. The service maps it both ways, and its two keyed fields are
        /// compared after a round trip.
        /// </summary>
        [MessagePackObject, OpCode((OpCode)7)]
        public sealed class ChatPacket : OpPacketBase
        {
            [Key(0)] public string Text;
            [Key(1)] public int Count;
        }

        /// <summary>The engine stand-in is playing (Application.isPlaying) from its first frame.</summary>
        public PartsTests()
        {
            // Reset clears the previous test's world, and the zero-length first frame adds no
            // time.
            EngineLoop.Reset();
            EngineLoop.RunFrame(0f);
        }

        /// <summary>Sets a serialized field as the scene would.</summary>
        static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        /// <summary>
        /// Pumps up to ten frames of 0.1 s while the task is pending. GetResult then returns the
        /// value or rethrows the task's exception, which is how the invalid async calls below fail.
        /// </summary>
        static T Run<T>(UniTask<T> task)
        {
            var awaiter = task.GetAwaiter();
            for (int i = 0; i < 10 && !awaiter.IsCompleted; i++) EngineLoop.RunFrame(0.1f);
            return awaiter.GetResult();
        }

        [Fact]
        public void ProtocolMapsOpCodesAndRoundTripsPacketsThroughTheProjectResolver()
        {
            // Initialize is called by hand, as the container would, before any mapping is queried.
            var service = new GameObject("Protocol").AddComponent<RootProtocolService>();
            ((IInitializable)service).Initialize();

            Assert.Equal((typeof(ChatPacket), (OpCode)7), (service.FindOpPacketTypeByOpCode((OpCode)7), service.FindOpCodeByOpPacketType(typeof(ChatPacket))));
            // The project resolver answers for OpPacketBase; anything else falls through to the Unity (standard) one.
            Assert.IsType<OpPacketBaseFormatter>(MessagePackSerializer.DefaultOptions.Resolver.GetFormatter<OpPacketBase>());
            // A null packet and an empty one each serialize to a single fixed byte. Reading such
            // bytes back gives null and a plain OpPacketBase.
            Assert.Equal(new byte[] { 0xC0 }, MessagePackSerializer.Serialize<OpPacketBase>(null));
            Assert.Equal(new byte[] { 0x90 }, MessagePackSerializer.Serialize(new OpPacketBase()));
            Assert.Null(MessagePackSerializer.Deserialize<OpPacketBase>(new byte[] { 0xC0 }));
            Assert.IsType<OpPacketBase>(MessagePackSerializer.Deserialize<OpPacketBase>(new byte[] { 0x91, 0x01 }));

            var sent = new ChatPacket { Text = "hi", Count = 3 };
            // The sync and async paths must give the same opcode and the same bytes. Both
            // deserializers must rebuild Text and Count.
            var data = service.SerializeOpPacket(sent);
            var asyncData = Run(service.SerializeOpPacketAsync(sent));
            Assert.Equal(((OpCode)7, (OpCode)7), (data.opCode, asyncData.opCode));
            Assert.Equal(data.data, asyncData.data);
            foreach (var got in new[] { service.DeserializeOpPacket(data.opCode, data.data), Run(service.DeserializeOpPacketAsync(data.opCode, data.data)) })
            {
                Assert.Equal(("hi", 3), (((ChatPacket)got).Text, ((ChatPacket)got).Count));
            }

            // OpPacketBase itself carries no opcode; 99 names no packet type.
            Action[] invalid = { () => service.SerializeOpPacket(new OpPacketBase()), () => Run(service.SerializeOpPacketAsync(new OpPacketBase())),
                                 () => service.DeserializeOpPacket((OpCode)99, data.data), () => Run(service.DeserializeOpPacketAsync((OpCode)99, data.data)) };
            // Each invalid call throws a plain Exception whose message starts with "invalid
            // opcode.".
            Assert.All(invalid, call => Assert.StartsWith("invalid opcode.", Assert.Throws<Exception>(call).Message));
        }

        /// <summary>
        /// Every effect test starts from this material; the effects are expected to copy it rather
        /// than change it.
        /// </summary>
        readonly Material _sprite = new(Shader.Find("Sprite Shaders Ultimate/Standard"));

        static float F(Material m, string name) => m.GetFloat(Shader.PropertyToID(name));

        /// <summary>An effect on a 300 x 200 element, woken with its original material set.</summary>
        static T Effect<T, TTarget>(Material material) where T : ClientMaterialEffect where TTarget : Component
        {
            // The object starts inactive so the private fields are set before Awake runs on
            // activation.
            var go = new GameObject(typeof(T).Name);
            go.SetActive(false);
            ((RectTransform)go.transform).sizeDelta = new Vector2(300f, 200f);
            go.AddComponent<TTarget>();
            var effect = go.AddComponent<T>();
            Set(effect, "_originalMaterial", material);
            if (effect is not ClientSpriteEffect) Set(effect, "_updateChanges", true);
            go.SetActive(true);
            return effect;
        }

        [Fact]
        public void MaterialEffectsCopyTheSpriteShaderMaterialAndPutTheOriginalBack()
        {
            // The keyword on the source shows that each copy carries the original's keywords.
            _sprite.EnableKeyword("_TOGGLECUSTOMTIME_ON");
            var image = Effect<ClientImageEffect, Image>(_sprite);
            var raw = Effect<ClientRawImageEffect, RawImage>(_sprite);
            var sprite = Effect<ClientSpriteEffect, SpriteRenderer>(_sprite);
            Material[] Used() => new[] { image.GetComponent<Image>().material, raw.GetComponent<RawImage>().material, sprite.GetComponent<SpriteRenderer>().material };
            var copies = Used();
            // Each graphic or renderer uses its effect's RuntimeMaterial, a separate copy on the
            // same shader.
            Assert.Equal(new[] { image.RuntimeMaterial, raw.RuntimeMaterial, sprite.RuntimeMaterial }, copies);
            Assert.All(copies, m => Assert.True(m != _sprite && m.shader == _sprite.shader && m.IsKeywordEnabled("_TOGGLECUSTOMTIME_ON")));
            // The element's 300 x 200 size is pushed into the copy, and a resize to 50 x 60
            // reaches it on the next frame.
            Assert.Equal((300f, 200f), (F(image.RuntimeMaterial, "_RectWidth"), F(raw.RuntimeMaterial, "_RectHeight")));
            ((RectTransform)raw.transform).sizeDelta = new Vector2(50f, 60f);
            EngineLoop.RunFrame(0.1f);
            Assert.Equal(60f, F(raw.RuntimeMaterial, "_RectHeight"));

            string logged = null;
            Application.LogCallback log = (text, _, _) => logged ??= text;
            Application.logMessageReceivedThreaded += log;
            // A material on another shader is refused. The first log line states the reason, and
            // the Image keeps the default UI material.
            var refused = Effect<ClientImageEffect, Image>(new Material(Shader.Find("UI/Default")));
            Application.logMessageReceivedThreaded -= log;
            Assert.Contains("sprite shaders ultimate only is supported", logged);
            Assert.Equal(Graphic.defaultGraphicMaterial, refused.GetComponent<Image>().material);

            // Destroying the effects puts the original material back on every graphic and renderer
            // and destroys the copies, which then compare equal to null.
            foreach (var effect in new ClientMaterialEffect[] { image, raw, sprite }) UnityEngine.Object.Destroy(effect);
            EngineLoop.RunFrame(0.1f);
            Assert.All(Used(), m => Assert.Same(_sprite, m));
            Assert.All(copies, m => Assert.True(m == null));
        }

        [Fact]
        public void PropertyComponentsPushValuesAndKeywordsOnlyOnChange()
        {
            var effect = Effect<ClientRawImageEffect, RawImage>(_sprite);
            var go = effect.gameObject;
            var tint = go.AddComponent<Color_AlphaTint>();
            var add = go.AddComponent<Color_AddColor>();
            var saturation = go.AddComponent<Color_Saturation>();
            var shine = go.AddComponent<Effect_Shine>();
            var fader = go.AddComponent<Fading_DirectionalAlphaFader>();
            var m = effect.RuntimeMaterial;
            // Reads the named floats from the one runtime material all five components write into.
            float[] Values(params string[] names) => names.Select(n => F(m, n)).ToArray();

            // The first frame writes every value as it stands.
            EngineLoop.RunFrame(0.1f);
            Assert.Equal(new[] { 0f, 0.02f, 0.5f, 1f, 5f, 0.2f, 0f }, Values("_EnableAlphaTint", "_AlphaTintMinAlpha", "_AddColorContrast", "_Saturation", "_ShineSpeed", "_DirectionalAlphaFadeWidth", "_TimeValue"));

            // An unchanged value is not written again.
            m.SetFloat(Shader.PropertyToID("_Saturation"), 9f);
            EngineLoop.RunFrame(0.1f);
            Assert.Equal(9f, F(m, "_Saturation"));

            // Turning each component on enables its _ENABLE..._ON keyword and sets its _Enable
            // float to 1. The changed fade, saturation and invert values are written in the same
            // frame, and ResetTime starts the time value again from 0.
            tint.IsOn = add.IsOn = saturation.IsOn = shine.IsOn = fader.IsOn = true;
            tint.AlphaTintFade = 0.4f;
            saturation.Saturation = 3f;
            fader.DirectionalAlphaFadeInvert = true;
            shine.ResetTime();
            EngineLoop.RunFrame(0.1f);
            Assert.All(new[] { "ALPHATINT", "ADDCOLOR", "SATURATION", "SHINE", "DIRECTIONALALPHAFADE" }, k => Assert.True(m.IsKeywordEnabled($"_ENABLE{k}_ON"), k));
            Assert.Equal(new[] { 1f, 1f, 1f, 1f, 0.4f, 3f, 1f, 0f }, Values("_EnableAlphaTint", "_EnableAddColor", "_EnableSaturation", "_EnableShine", "_AlphaTintFade", "_Saturation", "_DirectionalAlphaFadeInvert", "_TimeValue"));

            // The shine's own time advances by each frame's delta.
            EngineLoop.RunFrame(0.25f);
            EngineLoop.RunFrame(0.25f);
            // 0.35 = 0.1 + 0.25: the value seen after a frame holds the deltas of earlier frames
            // since the reset, not that frame's own.
            Assert.Equal(0.35f, F(m, "_TimeValue"), 4);

            // Turning two components off clears their keywords and zeroes _EnableShine, while add
            // color, still on, keeps its keyword.
            tint.IsOn = shine.IsOn = false;
            EngineLoop.RunFrame(0.1f);
            Assert.Equal(new[] { false, false, true }, new[] { "_ENABLEALPHATINT_ON", "_ENABLESHINE_ON", "_ENABLEADDCOLOR_ON" }.Select(m.IsKeywordEnabled));
            Assert.Equal(0f, F(m, "_EnableShine"));
        }

        [Fact]
        public void GridAutoSizeFitsColumnsOrRowsInsidePaddingAndSpacing()
        {
            var region = new GameObject("Region");
            ((RectTransform)region.transform).sizeDelta = new Vector2(1000f, 600f);
            var grid = new GameObject("Grid");
            var autoSize = grid.AddComponent<GridAutoSize>();
            var layout = grid.GetComponent<GridLayoutGroup>();
            // Left and right padding total 20, top and bottom total 40. Spacing is 20 across and
            // 40 down, with 3 columns or rows.
            layout.padding.left = layout.padding.right = layout.padding.bottom = 10;
            layout.padding.top = 30;
            layout.spacing = new Vector2(20f, 40f);
            layout.constraintCount = 3;
            Set(autoSize, "_targetRegionRectTransform", region.transform);
            // Each cell is to be twice as wide as it is tall.
            Set(autoSize, "_widthPerHeight", 2f);

            EngineLoop.RunFrame(0.1f);
            // (1000 - 20 - 2 * 20) / 3 wide, half as tall.
            Assert.Equal(940f / 3f, layout.cellSize.x, 3);
            Assert.Equal(470f / 3f, layout.cellSize.y, 3);

            // BY_HEIGHT divides the region's height instead, and the width follows from the ratio.
            Set(autoSize, "_fitType", GridAutoSize.FitType.BY_HEIGHT);
            EngineLoop.RunFrame(0.1f);
            // (600 - 40 - 2 * 40) / 3 = 160 tall, twice as wide.
            Assert.Equal(new Vector2(320f, 160f), layout.cellSize);
        }

        [Fact]
        public void DividerDragIsClampedBetweenTwentyAndEightyPercent()
        {
            var views = new GameObject("Views").AddComponent<ClientMainSceneViewService>();
            var parent = new GameObject("Single");
            ((RectTransform)parent.transform).sizeDelta = new Vector2(1000f, 600f);
            var left = (RectTransform)new GameObject("Left").transform;
            var right = (RectTransform)new GameObject("Right").transform;
            var divider = new GameObject("Divider").AddComponent<SingleViewDragHandler>();
            var rect = (RectTransform)divider.transform;
            rect.SetParent(parent.transform);
            Set(divider, "_viewService", views);
            Set(divider, "_parentRectTransform", parent.transform);
            Set(divider, "_leftTarget", left);
            Set(divider, "_rightTarget", right);

            float Drag(float x)
            {
                // Sends a drag event straight to the divider and returns where it was placed
                // within the 1000-wide parent.
                ExecuteEvents.Execute(divider.gameObject, new PointerEventData(null) { position = new Vector2(x, 300f) }, ExecuteEvents.dragHandler);
                return rect.anchoredPosition.x;
            }

            // With a 1000-wide parent the limits are 200 and 800. A drag to 50 becomes 200, 990
            // becomes 800, and 430 is kept.
            Assert.Equal(new[] { 200f, 800f, 430f }, new[] { Drag(50f), Drag(990f), Drag(430f) });
            EngineLoop.RunFrame(0.1f);
            // On the next frame the left side gets the divider's x (430) and the right side gets
            // the rest (1000 - 430 = 570).
            Assert.Equal((430f, 570f), (left.sizeDelta.x, right.sizeDelta.x));

            // A narrower parent pulls the divider back inside 80% of it.
            ((RectTransform)parent.transform).sizeDelta = new Vector2(500f, 600f);
            EngineLoop.RunFrame(0.1f);
            // 80% of 500 is 400, so the divider moves to 400, the left side becomes 400 and the
            // right side 500 - 400 = 100.
            Assert.Equal((400f, 400f, 100f), (rect.anchoredPosition.x, left.sizeDelta.x, right.sizeDelta.x));
        }

        [Fact]
        public void NetworkUtilityFindsTheLocalAddressAndChecksPorts()
        {
            // The local address must be a non-loopback unicast address of one of this machine's
            // interfaces.
            var ip = ClientNetworkUtility.GetLocalIp();
            Assert.False(IPAddress.IsLoopback(IPAddress.Parse(ip)));
            Assert.Contains(ip, NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address.ToString()));

            // Valid ports run from 0 to 60000; negatives, text and blanks are rejected.
            Assert.Equal(new[] { true, true, false, false, false, false }, new[] { "0", "60000", "60001", "-1", "port", " " }.Select(ClientNetworkUtility.IsValidPort));

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // A port held by the listener is reported busy, and it is free again once the listener
            // stops. Text that is not a number counts as not available.
            Assert.False(ClientNetworkUtility.IsPortAvailable(port));
            listener.Stop();
            Assert.True(ClientNetworkUtility.IsPortAvailable(port.ToString()));
            Assert.False(ClientNetworkUtility.IsPortAvailable("x"));
        }
    }
}
