/*
 * Tests AnimationUI and AnimationButton by stepping the engine loop frame by frame and reading the
 * CanvasGroup alpha that their clips drive. SetClips writes one clip per action into the
 * component's private dictionary, so the alpha tells which action played and how far. ButtonProbe
 * sends pointer events and turns the alpha back into an action name. The tests share the Engine
 * collection and each one resets the loop first, so no state carries over between them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Animancer;
using Telbenix.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace VRViewer.Tests
{
    /// <summary>
    /// AnimationUI and AnimationButton play the clip named by an action. Each test clip ramps the object's
    /// CanvasGroup alpha from 0 to its own end value, so the alpha shows which clip played and how far.
    /// </summary>
    [Collection("Engine")]
    public sealed class AnimationTests
    {
        /// <summary>
        /// Order matters: SetClips gives the action at index i an end alpha of (i + 1) / 10, and
        /// Shown maps alpha back through this same array, so PRESSED ends at 0.3.
        /// </summary>
        static readonly string[] ButtonActions = { "NORMAL", "HIGHLIGHTED", "PRESSED", "SELECTED", "DISABLED" };

        /// <summary>
        /// xUnit builds a new instance for each test, so the loop is reset before every test.
        /// </summary>
        public AnimationTests() => EngineLoop.Reset();

        /// <summary>Fills the Odin-serialized clip dictionary as the scene would: action i ramps alpha to (i + 1) / 10 over length seconds.</summary>
        static void SetClips(AnimationUI ui, float length, params string[] actions)
        {
            var field = typeof(AnimationUI).GetField("_clipTransitions", BindingFlags.Instance | BindingFlags.NonPublic);
            // The dictionary is filled in place, so the component must already hold one; an action
            // set twice keeps the later clip.
            var clips = (Dictionary<string, ClipTransition>)field.GetValue(ui);
            for (int i = 0; i < actions.Length; i++)
            {
                var clip = new AnimationClip { name = actions[i] };
                clip.SetCurve("", typeof(CanvasGroup), "alpha", new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(length, (i + 1) / 10f)));
                clips[actions[i]] = new ClipTransition { Clip = clip };
            }
        }

        [Fact]
        public void ViewActionsPlayTheirClipsAndImmediatelyJumpsToTheEndPose()
        {
            var go = new GameObject("Panel");
            var group = go.AddComponent<CanvasGroup>();
            var ui = go.AddComponent<AnimationUI>();
            SetClips(ui, 1f, ViewDefine.SHOW_ACTION_NAME, ViewDefine.IDLE_ACTION_NAME, ViewDefine.HIDE_ACTION_NAME);
            EngineLoop.RunFrame(0f);

            var show = ui.Play(ViewDefine.SHOW_ACTION_NAME, false);
            EngineLoop.RunFrame(0.5f);
            Assert.True(show.IsPlaying);
            // Half of the one-second show clip, which ramps to 0.1, gives alpha 0.05.
            Assert.Equal(0.05, group.alpha, 3);

            // Playing with true jumps straight to the end pose (idle ends at 0.2) and stops show,
            // so the next frame finds idle no longer playing.
            var idle = ui.Play(ViewDefine.IDLE_ACTION_NAME, true);
            Assert.False(show.IsPlaying);
            Assert.Equal(0.2, group.alpha, 3);
            EngineLoop.RunFrame(0.1f);
            Assert.False(idle.IsPlaying);

            var hide = ui.Play(ViewDefine.HIDE_ACTION_NAME, false);
            EngineLoop.RunFrame(0.5f);
            // Hide is halfway along its ramp to 0.3; Stop with true then snaps it to its end
            // value, 0.3.
            Assert.Equal(0.15, group.alpha, 3);
            ui.Stop(ViewDefine.HIDE_ACTION_NAME, true);
            Assert.False(hide.IsPlaying);
            Assert.Equal(0.3, group.alpha, 3);

            // An action with no clip plays nothing; callers count the null state as finished.
            Assert.Null(ui.Play("MISSING", false));
            EngineLoop.RunFrame(0.5f);
            Assert.Equal(0.3, group.alpha, 3);
        }

        sealed class ButtonProbe
        {
            readonly GameObject _go;
            readonly CanvasGroup _group;

            public ButtonProbe()
            {
                _go = new GameObject("Button");
                _group = _go.AddComponent<CanvasGroup>();
                Animation = _go.AddComponent<AnimationButton>();
                SetClips(Animation, 0.2f, ButtonActions);
            }

            public AnimationButton Animation { get; }

            /// <summary>The action whose end pose shows after the given frames (each longer than a clip), or "none".</summary>
            public string Shown(int frames = 1)
            {
                for (int i = 0; i < frames; i++) EngineLoop.RunFrame(0.25f);
                // Frames of 0.25 s outlast the 0.2 s clips, so alpha rests at an end value.
                // Rounding absorbs float error: 0.2 gives 2, then index 1, HIGHLIGHTED. Alpha 0
                // gives -1, which is reported as none.
                int index = (int)Math.Round(_group.alpha * 10f) - 1;
                return index >= 0 && index < ButtonActions.Length ? ButtonActions[index] : "none";
            }

            public string Send<T>(ExecuteEvents.EventFunction<T> functor) where T : IEventSystemHandler
            {
                // The event carries no event system; the one frame that follows lets the chosen
                // clip reach its end pose.
                ExecuteEvents.Execute(_go, new PointerEventData(null), functor);
                return Shown();
            }
        }

        [Fact]
        public void ButtonPlaysTheClipOfEachPointerEvent()
        {
            var button = new ButtonProbe();

            Assert.Equal("NORMAL", button.Shown());
            // Each step reads the pose after one frame, so every assertion depends on the events
            // sent before it.
            Assert.Equal("HIGHLIGHTED", button.Send(ExecuteEvents.pointerEnterHandler));
            Assert.Equal("NORMAL", button.Send(ExecuteEvents.pointerExitHandler));
            Assert.Equal("PRESSED", button.Send(ExecuteEvents.pointerDownHandler));
            Assert.Equal("HIGHLIGHTED", button.Send(ExecuteEvents.pointerUpHandler));
            Assert.Equal("SELECTED", button.Send(ExecuteEvents.pointerClickHandler));
            Assert.Equal("NORMAL", button.Send(ExecuteEvents.deselectHandler));
        }

        [Fact]
        public void DisabledButtonPlaysDisabledAndIgnoresThePointerUntilEnabled()
        {
            var button = new ButtonProbe();
            button.Animation.GetComponent<Button>().interactable = false;

            // The button asks for DISABLED every frame, after the animancer's update of that frame.
            Assert.Equal("DISABLED", button.Shown(2));
            // While the button is not interactable, pointer events leave the pose at DISABLED;
            // once it is enabled again, one event and one frame are enough.
            Assert.Equal("DISABLED", button.Send(ExecuteEvents.pointerEnterHandler));
            Assert.Equal("DISABLED", button.Send(ExecuteEvents.pointerClickHandler));

            button.Animation.GetComponent<Button>().interactable = true;
            Assert.Equal("HIGHLIGHTED", button.Send(ExecuteEvents.pointerEnterHandler));
        }
    }
}
