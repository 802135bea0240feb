// Stand-in for Animancer (Kybernetik): AnimancerComponent plays ClipTransitions on its own GameObject with one
// layer. Each played transition has an AnimancerState whose time advances every frame by Time.deltaTime in the
// component's Update; every time change applies the clip's curves (AnimationClip.SampleAnimation). A state stops
// playing when it reaches the clip's end (clips do not loop). Fades are not modelled: a play takes effect at once.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Animancer
{
    public enum FadeMode { FixedSpeed, FixedDuration }

    [Serializable]
    public class ClipTransition
    {
        [SerializeField] AnimationClip _Clip;

        public ClipTransition() { }

        public AnimationClip Clip
        {
            get => _Clip;
            set => _Clip = value;
        }
    }

    public class AnimancerState
    {
        readonly AnimancerComponent _owner;
        readonly AnimationClip _clip;
        float _time;

        internal AnimancerState(AnimancerComponent owner, AnimationClip clip)
        {
            _owner = owner;
            _clip = clip;
        }

        public bool IsPlaying { get; internal set; }

        /// <summary>Seconds since the state started.</summary>
        public float Time => _time;

        public float Length => _clip != null ? _clip.length : 0f;

        /// <summary>Time as a fraction of the clip's length (1 = the end pose). Setting it applies that pose at once.</summary>
        public float NormalizedTime
        {
            get => Length > 0f ? _time / Length : 1f;
            set => SetTime(value * Length);
        }

        internal void SetTime(float time)
        {
            _time = time;
            if (_clip != null && _owner != null) _clip.SampleAnimation(_owner.gameObject, _time);
        }

        internal void RewindWithoutApplying() => _time = 0f;

        /// <summary>One frame of play: advances the time, stopping at the end of the clip, and applies the pose.</summary>
        internal void Advance(float deltaTime)
        {
            float time = _time + deltaTime;
            if (time >= Length)
            {
                time = Length;
                IsPlaying = false;
            }
            SetTime(time);
        }
    }

    public class AnimancerComponent : MonoBehaviour
    {
        readonly Dictionary<ClipTransition, AnimancerState> _states = new();

        AnimancerState GetOrCreateState(ClipTransition transition)
        {
            if (!_states.TryGetValue(transition, out var state))
            {
                state = new AnimancerState(this, transition.Clip);
                _states[transition] = state;
            }
            return state;
        }

        /// <summary>
        /// Plays the transition's state and stops (rewinds) every other one. The state itself goes on from its
        /// current time: a state that already reached its end and is played again stays at its end pose.
        /// </summary>
        public AnimancerState Play(ClipTransition transition)
        {
            var state = GetOrCreateState(transition);
            foreach (var other in _states.Values)
            {
                if (other != state) StopState(other);
            }
            state.IsPlaying = true;
            return state;
        }

        public AnimancerState Play(ClipTransition transition, float fadeDuration, FadeMode mode) => Play(transition);

        /// <summary>Stops the transition's state and rewinds it to the start (the pose is left as it is).</summary>
        public AnimancerState Stop(ClipTransition transition)
        {
            var state = GetOrCreateState(transition);
            StopState(state);
            return state;
        }

        public bool IsPlaying(ClipTransition transition) => _states.TryGetValue(transition, out var state) && state.IsPlaying;

        static void StopState(AnimancerState state)
        {
            state.IsPlaying = false;
            state.RewindWithoutApplying();
        }

        void Update()
        {
            foreach (var state in new List<AnimancerState>(_states.Values))
            {
                if (state.IsPlaying) state.Advance(UnityEngine.Time.deltaTime);
            }
        }
    }
}
